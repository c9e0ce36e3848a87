/*
 * Creates an installation folder and unpacks a versioned zip archive, found beside the running
 * assembly, into it as a long-running progress task. Execute queues the work on the thread pool,
 * which ensures the folder exists and then extracts the archive. The only state is the
 * installation path fixed at construction. The observer is never used, and the token only stops
 * the work if it is cancelled before the task starts.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.ComponentModel;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Immutable]
    public class ExtractPostSharpLibrariesTask : IProgressTask
    {
        private const string extractStageName = "preview";

        private readonly string installationPath;

        public event PropertyChangedEventHandler PropertyChanged;

        public ExtractPostSharpLibrariesTask( [NotEmpty] string installationPath )
        {
            this.installationPath = installationPath;
        }

        public string Caption
        {
            get { return string.Format( "Create PostSharp folder {0}.", this.installationPath ); }
        }

        public bool IsLongRunning
        {
            get { return true; }
        }

        public Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            // Any exception from the folder or extraction steps faults the returned task instead
            // of being thrown here.
            return Task.Run( () => Exctract(), cancellationToken );
        }

        private void Exctract()
        {
            this.MakeSureInstallationFolderExists();
            this.ExtractZip();
        }

        private void ExtractZip()
        {
            MetricsUtilities.ReportFeatureUsage( "Package.Extract" );

            // The archive is looked up in the same directory as this assembly's file on disk.
            string assemblyPath = this.GetType().Assembly.Location;
            Settings.TraceUtility.TraceInformation( "Current assembly path: {0}", assemblyPath );

            string installerDir = Path.GetDirectoryName( assemblyPath );
            // GetDirectoryName returns null when the path is a root, which leaves no folder to
            // combine with.
            if ( installerDir == null )
                throw new InvalidOperationException( string.Format( "Cannot get directory name from assembly path {0}.",
                                                                    assemblyPath ) );

            // The stage name is a non-empty constant, so the second format is always used; version
            // 6.10.3 gives "PostSharp-6.10.3-preview.zip".
            string packagePath = string.Format( String.IsNullOrEmpty( extractStageName ) ? "PostSharp-{0}.zip" : "PostSharp-{0}-{1}.zip",
                                                ApplicationInfo.Version.ToString( 3 ), extractStageName );
            string fullPackagePath = Path.Combine( installerDir, packagePath );

            Settings.TraceUtility.TraceInformation( "Extracting {0} to {1}", fullPackagePath, this.installationPath );
            // Throws if the archive is missing, or if a file it would write already exists in the
            // target folder.
            ZipFile.ExtractToDirectory( fullPackagePath, this.installationPath );
        }

        private void MakeSureInstallationFolderExists()
        {
            if ( !Directory.Exists( this.installationPath ) )
            {
                Settings.TraceUtility.TraceInformation( "Creating PostSharp folder {0}", this.installationPath );
                Directory.CreateDirectory( this.installationPath );
            }
            else
            {
                Settings.TraceUtility.TraceInformation( "PostSharp folder exists {0}", this.installationPath );
            }
        }
    }
}
