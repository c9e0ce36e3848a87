/*
 * Downloads one file from a URI to a local path as a long-running progress task. Its caption
 * starts as the file name and is rewritten with kilobyte counts as WebClient reports progress.
 * Execute wires the progress handler and ties the cancellation token to the client's CancelAsync
 * while the download runs. The constructor is protected, so instances come from subclasses.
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

namespace PostSharp.Settings.CommonTasks
{
    [Immutable]
    [NotifyPropertyChanged]
    public class DownloadFileTask : IProgressTask
    {
        private readonly string fileName;
        [Reference] private readonly Uri fileUri;
        private readonly string targetFullName;

        protected DownloadFileTask( Uri uri, string targetFullName, string fileName = null )
        {
            this.fileUri = uri;
            // With no name given, the last segment of the URI path is used: /dl/setup.exe becomes
            // \dl\setup.exe, which gives setup.exe.
            this.fileName = fileName ?? Path.GetFileName( uri.AbsolutePath.Replace( '/', '\\' ) );
            this.targetFullName = targetFullName;
            this.Caption = this.fileName;
        }

        public string Caption { get; private set; }


        public bool IsLongRunning => true;

        public async Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            WebClient webClient = new WebClient();
            webClient.DownloadProgressChanged += this.WebClientOnDownloadProgressChanged;
            // The registration is disposed once the download finishes, so a later cancel no longer
            // reaches the client.
            using ( cancellationToken.Register( webClient.CancelAsync ) )
            {
                await webClient.DownloadFileTaskAsync( this.fileUri, this.targetFullName );
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void WebClientOnDownloadProgressChanged(
            object sender,
            DownloadProgressChangedEventArgs downloadProgressChangedEventArgs )
        {
            // Sizes use integer division, so 1536 bytes received shows as 1 KB.
            this.Caption = string.Format(
                "Downloading {0} ({1} of {2} KB)",
                this.fileName,
                downloadProgressChangedEventArgs.BytesReceived / 1024,
                downloadProgressChangedEventArgs.TotalBytesToReceive / 1024 );
        }

        protected virtual void OnPropertyChanged( string propertyName )
        {
            this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }
    }
}
