/*
 * Downloads a file from a URI to a local path as a long-running progress task, and shows the
 * kilobytes received in Caption while it runs. Execute starts a WebClient download and ties the
 * cancellation token to the client's CancelAsync until the download ends. Caption starts as the
 * file name and is replaced on each progress event.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.HQ.Wizard.Progress;
using PostSharp.Patterns.Model;

namespace PostSharp.HQ.CommonTasks
{
    [NotifyPropertyChanged]
    public partial class DownloadFileTask : IProgressTask
    {
        private readonly string fileName;
        [Reference] private readonly Uri fileUri;
        private readonly string targetFullName;

        public DownloadFileTask( Uri uri, string targetFullName, [Optional] string fileName )
        {
            this.fileUri = uri;
            // With no explicit name, the last URI path segment is used: slashes become backslashes
            // so Path.GetFileName splits on them, e.g. "/files/setup.exe" gives "setup.exe".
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

            // Disposing the registration after the await stops a later cancellation from calling
            // CancelAsync on a finished client.
            using ( cancellationToken.Register( webClient.CancelAsync ) )
            {
                await webClient.DownloadFileTaskAsync( this.fileUri, this.targetFullName );
            }
        }

        private void WebClientOnDownloadProgressChanged( object sender, DownloadProgressChangedEventArgs downloadProgressChangedEventArgs )
        {
            // Integer division truncates, so 1536 bytes shows as 1 KB. An unknown total of -1
            // shows as 0 KB.
            this.Caption                          =
                $"Downloading {this.fileName} ({downloadProgressChangedEventArgs.BytesReceived / 1024} of {downloadProgressChangedEventArgs.TotalBytesToReceive / 1024} KB)";
        }
    }
}
