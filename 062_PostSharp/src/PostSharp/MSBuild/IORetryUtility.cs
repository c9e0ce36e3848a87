/*
 * Runs a caller-supplied action on a source and destination path, retrying it while it fails with
 * a file-lock exception until a timeout passes or cancellation is requested. ProcessFile makes
 * sure the destination directory exists before each attempt, sleeps 50 ms after each lock failure
 * and rethrows any other exception. Once the warning delay has passed, it logs one warning, naming
 * the processes that hold either file when the resource monitor can list them.
 * AppendLockingProcesses builds that part of the message for both the warning and the final error.
 */
using PostSharp.Compiler.Client;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace PostSharp.MSBuild
{
    internal static class IORetryUtility
    {
        public static bool ProcessFile( string source, string destination, Action<string, string> action, string description, TimeSpan timeout, TimeSpan warningTimeout, ILogger logger, CancellationToken cancellationToken )
        {
            var resourceMonitor = SystemServiceLocator.GetService<IResourceMonitorService>( true );

            // Both deadlines count from the call. For example, timeout 30 s and warningTimeout 5 s
            // give a warning after about 5 s and failure after about 30 s, while a warningTimeout
            // at or above timeout means no warning is logged.
            var endTime = DateTime.Now + timeout;
            var warningTime = DateTime.Now + warningTimeout;
            var warned = false;

            // With a zero or negative timeout the action is never tried and the error below is
            // logged straight away.
            while ( DateTime.Now < endTime )
            {
                if ( cancellationToken.IsCancellationRequested )
                {
                    logger.LogError( "Cannot {0}: the task has been canceled.", description );
                    return false;
                }

                if ( DateTime.Now > warningTime && !warned )
                {
                    if ( resourceMonitor.IsGetProcessesUsingFilesSupported )
                    {
                        var message = new StringBuilder();

                        message.AppendFormat( CultureInfo.InvariantCulture, "Cannot {0}. ", description );
                        AppendLockingProcesses( resourceMonitor, message, source, "source" );
                        AppendLockingProcesses( resourceMonitor, message, destination, "destination" );
                        message.AppendFormat( CultureInfo.InvariantCulture, "Waiting {0}.  Waiting time can be configured through the \"PostSharpLockedFileTimeout\" MSBuild property.", timeout );

                        logger.LogWarning( message.ToString() );
                    }
                    else
                    {
                        logger.LogWarning( "Cannot {0}: one of the files is locked by another process. Waiting {1}. Waiting time can be configured through the \"PostSharpLockedFileTimeout\" MSBuild property.", description, timeout );
                    }

                    // Set on both branches so the warning is logged at most once per call.
                    warned = true;
                }

                try
                {
                    // Ensure all directories exist.
                    string? destinationDirectory = Path.GetDirectoryName( destination );

                    if ( !Directory.Exists( destinationDirectory ) )
                    {
                        Directory.CreateDirectory( destinationDirectory );
                    }

                    // Returning here ends the retry loop on the first attempt that does not throw.
                    action( source, destination );
                    return true;
                }
                catch ( Exception e )
                {
                    // Only lock failures are retried; any other exception leaves the method at
                    // once without the error message below.
                    if ( FileSystemHelper.IsLockException( e ) )
                    {
                        Thread.Sleep( 50 );
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            {
                // Reached only after the deadline passes without success, so the result is false.
                var message = new StringBuilder();

                message.AppendFormat( CultureInfo.InvariantCulture, "Cannot {0}. ", description );
                AppendLockingProcesses( resourceMonitor, message, source, "source" );
                AppendLockingProcesses( resourceMonitor, message, destination, "destination" );
                message.AppendFormat( CultureInfo.InvariantCulture, "Waiting {0} did not help.  Waiting time can be configured through the \"PostSharpLockedFileTimeout\" MSBuild property.", timeout );

                logger.LogError( message.ToString() );
            }

            return false;
        }

        /// <summary>
        /// Appends "The {role} file is locked by the following process(es): name (id), name (id). "
        /// when at least one process is found, and nothing when none is.
        /// </summary>
        private static void AppendLockingProcesses( IResourceMonitorService resourceMonitor, StringBuilder message, string file, string role )
        {
            var first = true;

            var processes = resourceMonitor.GetProcessesUsingFiles( new[] { file } );

            if ( processes != null && processes.Count > 0 )
            {
                message.AppendFormat( CultureInfo.InvariantCulture, "The {0} file is locked by the following process(es): ", role );

                foreach ( var process in processes )
                {
                    if ( first )
                    {
                        first = false;
                    }
                    else
                    {
                        message.Append( ", " );
                    }

                    // A process whose name or id cannot be read is left out of the list.
                    try
                    {
                        message.AppendFormat( CultureInfo.InvariantCulture, "{0} ({1})", process.ProcessName, process.Id );
                    }
                    catch
                    {
                        // Ignore any problem getting the infos of the process.
                    }
                }

                message.Append( ". " );
            }
        }
    }
}
