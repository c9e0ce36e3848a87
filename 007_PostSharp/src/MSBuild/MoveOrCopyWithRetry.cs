/*
 * Moves or copies files as an MSBuild task, retrying while a file is locked by another process.
 * Execute resolves either one Source/Destination pair or each SourceFiles item into a
 * DestinationFolder, and hands every pair to ProcessFile. ProcessFile loops until the Timeout
 * deadline, calling the subclass's Do and sleeping 50 ms after each lock exception. Past
 * WarningTimeout it logs one warning, which on Windows NT 6 or later names the locking processes.
 * Cancel sets a flag that the loop checks on each pass.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.Sdk.Utilities;

namespace PostSharp.MSBuild
{
    public abstract class MoveOrCopyWithRetry : Task, ICancelableTask
    {
        /// <summary>
        /// Set by Cancel and read at the start of each retry pass, so a cancel takes effect after
        /// at most one pending 50 ms sleep.
        /// </summary>
        private bool cancelled;
        /// <summary>
        /// Fills the {2} placeholder in every warning and error message.
        /// </summary>
        private readonly string verb;

        public string Source { get; set; }

        public ITaskItem[] SourceFiles { get; set; }

        public string Destination { get; set; }

        public ITaskItem DestinationFolder { get; set; }

        /// <summary>
        /// Total retry time in milliseconds per file, 10000 by default. With zero or less the loop
        /// body never runs, so no attempt is made and the failure error is logged at once.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Milliseconds of retrying before the single warning, 100 by default.
        /// </summary>
        public int WarningTimeout { get; set; }

        internal MoveOrCopyWithRetry( string verb )
        {
            this.WarningTimeout = 100;
            this.Timeout = 10000;
            this.verb = verb;
        }

        /// <summary>
        /// Source takes precedence over SourceFiles. If neither is set, nothing is processed and
        /// the task succeeds.
        /// </summary>
        public override bool Execute()
        {
            if ( !string.IsNullOrEmpty( this.Source ) )
            {
                if ( string.IsNullOrEmpty( this.Destination ) )
                {
                    this.Log.LogError( "Property Destination should be set when Source is set." );
                    return false;
                }
                else
                {
                    return ProcessFile( this.Source, this.Destination );
                }
            }
            else if ( this.SourceFiles != null )
            {
                if ( this.DestinationFolder == null || string.IsNullOrEmpty( this.DestinationFolder.ItemSpec ) )
                {
                    this.Log.LogError( "Property Destination should be set when Source is set." );
                    return false;
                }
                else
                {
                    foreach ( ITaskItem sourceFile in this.SourceFiles )
                    {
                        string source = Path.GetFullPath( sourceFile.ItemSpec );
                        // The folder keeps only the source's file name, so an item "obj\a.dll"
                        // with DestinationFolder "bin" goes to "bin\a.dll".
                        string destination = Path.Combine( this.DestinationFolder.ItemSpec, Path.GetFileName( source ) );

                        // Stops at the first failing file and leaves the files before it already
                        // processed.
                        if ( !ProcessFile( source, destination ) )
                            return false;
                    }
                }
            }

            return true;
        }

        private bool ProcessFile( string source, string destination )
        {
            // Both deadlines are measured from entry, so each file gets its own full Timeout.
            DateTime timeoutDateTime = DateTime.Now.AddMilliseconds( this.Timeout );
            DateTime warningDateTime = DateTime.Now.AddMilliseconds( this.WarningTimeout );

            bool warned = false;

            while ( DateTime.Now < timeoutDateTime )
            {
                if ( this.cancelled )
                {
                    this.Log.LogError( "Cannot {2} file {0} to {1}: one of the files is locked by another process. The task has been canceled.", source, destination, this.verb );
                    return false;
                }

                // Fires once per file on the first pass after the warning deadline. With defaults
                // that is about 100 ms in, while retries continue until 10 s.
                if ( DateTime.Now > warningDateTime && !warned )
                {
                    if (
                        Environment.OSVersion.Platform == PlatformID.Win32NT &&
                        Environment.OSVersion.Version.Major >= 6 )
                    {
                        StringBuilder message = new StringBuilder();
                        
                        message.AppendFormat( "Cannot {2} file {0} to {1}. ", source, destination, this.verb );
                        

                        AppendLockingProcesses( message, source );
                        AppendLockingProcesses( message, destination );

                        message.AppendFormat( "Waiting {0} ms.  Waiting time can be configured through the \"PostSharpLockedFileTimeout\" MSBuild property.", this.Timeout );
                        
                        this.Log.LogWarning( message.ToString() );
                    }
                    else
                    {
                        this.Log.LogWarning(
                                "Cannot {2} file {0} to {1}: one of the files is locked by another process. Waiting {3} ms. Waiting time can be configured through the \"PostSharpLockedFileTimeout\" MSBuild property.",
                                source, destination, this.verb, this.Timeout );
                    }
                    warned = true;
                }

                try
                {
                    // Creating the directory inside the try means a lock exception here is retried
                    // like one from Do.
                    string directory = Path.GetDirectoryName( destination );
                    if ( !string.IsNullOrEmpty( directory ) && !Directory.Exists( directory ) )
                        Directory.CreateDirectory( directory );

                    // File.Move fails when the destination exists, so it is removed before Do
                    // runs. The copy task handles an existing destination itself.
                    if ( !(this is PostSharp30CopyWithRetry) && File.Exists( destination ) )
                        File.Delete( destination );

                    this.Do(source, destination);

                    return true;
                }
                catch ( Exception e )
                {
                    // Only lock exceptions are retried. Any other exception ends the task by
                    // propagating out of Execute.
                    if ( PathUtility.IsLockException( e ) )
                    {
                        Thread.Sleep( 50 );
                    }
                    else
                    {
                        throw;
                    }
                }

            }

            this.Log.LogError(
                    "Cannot {2} file {0} to {1}: one of the files is locked by another process. Waiting {3} ms did not help.",
                    source, destination, this.verb, this.Timeout);

            return false;
        }

        /// <summary>
        /// Appends nothing when no process is found, so the message then has only its opening and
        /// waiting parts.
        /// </summary>
        private static void AppendLockingProcesses(StringBuilder message, string file)
        {
            // Despite its name, this tracks the first process listed, so commas go only between
            // entries, as in "a (12), b (34)".
            bool firstFile = true;
            var processes = FilesInUseDetection.GetProcessesUsingFiles(new[] { file } );
            if ( processes.Count > 0 )
            {
                message.AppendFormat( "The file {0} is locked by the following process(es): ", file );

                foreach ( var process in processes )
                {
                    if ( firstFile )
                    {
                        firstFile = false;
                    }
                    else
                    {
                        message.Append( ", " );
                    }

                    message.AppendFormat( "{0} ({1})", process.ProcessName.ToLowerInvariant(), process.Id );
                }

                message.Append(". ");
            }

        }

        public void Cancel()
        {
            this.cancelled = true;
        }

        /// <summary>
        /// Performs the move or copy. It must throw an exception that IsLockException recognizes
        /// when a file is locked, or no retry happens.
        /// </summary>
        internal abstract void Do( string source, string destination );
    }
}
