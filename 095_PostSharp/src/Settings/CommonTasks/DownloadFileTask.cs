/*
 * Downloads one file from a URI to a local path as a progress task, with Caption as its display
 * text. The constructor fixes source, target and display name. Execute runs the download and links
 * the cancellation token to the web client, while progress events rewrite Caption with kilobyte
 * counts.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;

// @formatter:off

namespace PostSharp.Settings.CommonTasks
{
    [Immutable]
    public class DownloadFileTask : IProgressTask, INotifyPropertyChanged
    {
        private readonly string fileName;
        [Reference]
        private readonly Uri fileUri;
        private readonly string targetFullName;

        public string Caption { get; private set; }

        protected DownloadFileTask( Uri uri, string targetFullName, string fileName = null )
        {
            this.fileUri = uri;
            // With no name given, the last URI path segment is used, e.g. "/dl/setup.exe" gives
            // "setup.exe"; slashes become backslashes so the path API splits on them.
            this.fileName = fileName ?? Path.GetFileName( uri.AbsolutePath.Replace( '/', '\\' ) );
            this.targetFullName = targetFullName;

            this.Caption = this.fileName;
        }

        public bool IsLongRunning { get { return true; } }

        public async Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            var webClient = new WebClient();
            webClient.DownloadProgressChanged += this.WebClientOnDownloadProgressChanged;

            // Disposing the registration after the download ends stops a later cancellation from
            // calling CancelAsync.
            using ( var _ = cancellationToken.Register( webClient.CancelAsync ) )
            {
                await webClient.DownloadFileTaskAsync( this.fileUri, this.targetFullName );
            }
        }

        private void WebClientOnDownloadProgressChanged( object sender, DownloadProgressChangedEventArgs downloadProgressChangedEventArgs )
        {
            // Integer division truncates, so 1536 bytes shows as 1 KB.
            this.Caption = $"Downloading {this.fileName} ({downloadProgressChangedEventArgs.BytesReceived/1024} of {downloadProgressChangedEventArgs.TotalBytesToReceive/1024} KB)";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged( string propertyName )
        {
            this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }
    }
}
