using System;
using System.Diagnostics;
using System.IO;
using PostSharp.Extensibility;
using PostSharp.Platform;
using PostSharp.Sdk;
using PostSharp.Sdk.User;

namespace PostSharp
{
    // In the namespace that all their callers see: 101's Program, 103's pipe server (PostSharp.Compiler.Hosting.NetFramework)
    // and the older hosts (PostSharp.Hosting).

    /// <summary>
    /// How many builds may run at the same time on this machine (the size of the machine-wide semaphore that the
    /// hosts take before they build).
    /// </summary>
    public static class MaxParallelismHelper
    {
        public static int MaxParallelism => Environment.ProcessorCount;
    }

    /// <summary>
    /// Keeps a report of an unexpected exception: written to the trace, and queued for upload with the usage reports
    /// when the user allowed them.
    /// </summary>
    public static class ExceptionPackagerHelper
    {
        /// <summary>
        /// Reports an exception; <c>true</c> when a report was queued, <c>false</c> when the user allows none (the
        /// caller then lets the exception go on).
        /// </summary>
        public static bool ReportException( Exception exception )
        {
            HostingTrace.PostSharpObject?.WriteLine( "Unhandled exception: {0}", exception );

            if ( UserSettings.UsageReportingAction != ReportingAction.On )
                return false;

            Directory.CreateDirectory( UserSettings.UploadQueueDirectory );
            File.WriteAllText( Path.Combine( UserSettings.UploadQueueDirectory, "Exception-" + Guid.NewGuid().ToString( "N" ) + ".log" ),
                               string.Format( "Version={0}\n{1}", ApplicationInfo.Version, exception ) );
            return true;
        }
    }

}

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// Paths of files relative to a project.
    /// </summary>
    public static class PathHelper
    {
        /// <summary>
        /// Gets the path of <paramref name="path"/> relative to the directory of the file <paramref name="baseFilePath"/>,
        /// when <paramref name="path"/> lies under that directory.
        /// </summary>
        public static bool TryGetRelativePath( string baseFilePath, string path, out string relativePath )
        {
            relativePath = null;

            if ( string.IsNullOrEmpty( baseFilePath ) || string.IsNullOrEmpty( path ) || !Path.IsPathRooted( path ) )
                return false;

            string directory = Path.GetDirectoryName( Path.GetFullPath( baseFilePath ) );
            if ( string.IsNullOrEmpty( directory ) )
                return false;

            directory = directory.TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath( path );

            if ( !fullPath.StartsWith( directory, StringComparison.OrdinalIgnoreCase ) )
                return false;

            relativePath = fullPath.Substring( directory.Length );
            return true;
        }
    }

    /// <summary>
    /// Attaches a debugger to the build (<c>/attach</c>): through the platform's debugging service, or the runtime's
    /// own launcher when the host registered none.
    /// </summary>
    public static class DebuggingService
    {
        public static void Launch()
        {
            IDebuggingService service = SystemServiceLocator.GetService<IDebuggingService>( false );

            if ( service != null )
                service.Launch();
            else
                Debugger.Launch();
        }
    }
}
