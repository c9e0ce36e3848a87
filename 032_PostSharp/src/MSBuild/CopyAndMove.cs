/*
 * Defines MSBuild tasks that copy or move files and keep retrying while a file is locked by
 * another process. Execute takes either one Source/Destination pair or a list of SourceFiles sent
 * into DestinationFolder, and passes each pair to ProcessFile. ProcessFile retries the subclass's
 * Do until Timeout milliseconds pass. It logs one warning after WarningTimeout, sleeps 50 ms after
 * each lock exception and rethrows any other exception. Cancel only sets a flag, which the retry
 * loop checks before each attempt.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.Compiler.Special.FilesInUseDetection;
using PostSharp.Sdk.Utilities;
using System.Threading;
using System.Text;

namespace PostSharp.MSBuild
{
    public class PostSharp30CopyWithRetry : MoveOrCopyWithRetry
    {
        public PostSharp30CopyWithRetry()
            : base( "copy" )
        {
        }

        /// <summary>
        /// Copies only when the destination is missing or the source has a later last-write time;
        /// with equal times nothing happens. A lock exception from File.Copy escapes to
        /// ProcessFile, which retries the whole call.
        /// </summary>
        internal override void Do( string source, string destination )
        {
            var destinationExists = File.Exists( destination );

            if ( !destinationExists || File.GetLastWriteTime( source ) > File.GetLastWriteTime( destination ) )
            {
                if ( this.UseHardLink )
                {
                    // The Win32 CreateHardLink fails when the link name already exists, so any
                    // existing destination is deleted first.
                    if ( destinationExists )
                    {
                        File.Delete( destination );
                    }

                    try
                    {
                        // Takes the new link path first and the existing file second. A false
                        // result or a swallowed lock exception falls through to a normal copy.
                        if ( CreateHardLink( Path.GetFullPath( destination ), Path.GetFullPath( source ), IntPtr.Zero ) )
                        {
                            return;
                        }
                    }
                    catch (Exception e) when ( e.IsLockException() )
                    {
                    }
                }

                // Overwrites the destination, which is needed when it exists and is older than the
                // source.
                File.Copy( source, destination, true );
            }
        }

        public bool UseHardLink { get; set; }

        [DllImport( "Kernel32.dll", CharSet = CharSet.Unicode )]
        static extern bool CreateHardLink( string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes );
    }

    public class PostSharp30MoveWithRetry : MoveOrCopyWithRetry
    {
        public PostSharp30MoveWithRetry()
            : base("move")
        {
        }

        internal override void Do( string source, string destination )
        {
            // File.Move does not overwrite, so it depends on ProcessFile having deleted any
            // existing destination.
            File.Move( source, destination );
        }
    }

    public abstract class MoveOrCopyWithRetry : Task, ICancelableTask
    {
        /// <summary>
        /// Set by Cancel, which may run while Execute is still retrying, and read at the top of
        /// each retry iteration.
        /// </summary>
        bool cancelled;
        readonly string verb;

        internal abstract void Do( string source, string destination );

        internal MoveOrCopyWithRetry( string verb )
        {
            // Defaults: a warning after 100 ms of retrying and a failure after 10 seconds.
            this.WarningTimeout = 100;
            this.Timeout = 10 * 1000;
            this.verb = verb;
        }

        #region Implementation of ICancelableTask

        public void Cancel()
        {
            this.cancelled = true;
        }

        #endregion

        public string Source { get; set; }

        public ITaskItem[] SourceFiles { get; set; }

        public string Destination { get; set; }

        public ITaskItem DestinationFolder { get; set; }

        public int Timeout { get; set; }

        public int WarningTimeout { get; set; }

        /// <summary>
        /// Source takes precedence over SourceFiles, and when neither is set the task succeeds
        /// without doing anything. In list mode it stops at the first file that fails, and files
        /// already handled stay copied or moved.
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

                return this.ProcessFile( this.Source, this.Destination );
            }
            else if ( this.SourceFiles != null )
            {
                if ( this.DestinationFolder == null || string.IsNullOrEmpty( this.DestinationFolder.ItemSpec ) )
                {
                    this.Log.LogError( "Property Destination should be set when Source is set." );
                    return false;
                }

                foreach ( var item in this.SourceFiles )
                {
                    var source = Path.GetFullPath( item.ItemSpec );
                    // Only the file name is kept, so sources with the same name in different
                    // folders map to the same destination.
                    var destination = Path.Combine( this.DestinationFolder.ItemSpec, Path.GetFileName( source ) );

                    if ( !this.ProcessFile( source, destination ) )
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private bool ProcessFile( string source, string destination )
        {
            // Both deadlines are fixed when the file is first tried. With the defaults, a file
            // still locked after about 100 ms gets the warning, and after 10 s gets the error. A
            // Timeout of zero or less skips the loop and logs the error without any attempt.
            var timeout = DateTime.Now.AddMilliseconds( this.Timeout );
            var warningTimeout = DateTime.Now.AddMilliseconds( this.WarningTimeout );
            var warningIssued = false;

            while ( DateTime.Now < timeout )
            {
                if ( this.cancelled )
                {
                    this.Log.LogError( "Cannot {2} file {0} to {1}: one of the files is locked by another process. The task has been canceled.", source, destination, this.verb );
                    return false;
                }
                // warningIssued limits the warning to one per file.
                if ( DateTime.Now > warningTimeout && !warningIssued )
                {
                    this.Log.LogWarning( "Cannot {2} file {0} to {1}: one of the files is locked by another process. Waiting {3} ms. Waiting time can be configured through the \"PostSharpLockedFileTimeout\" MSBuild property.", source, destination, this.verb, this.Timeout );
                    warningIssued = true;
                }

                try
                {
                    var destinationFolder = Path.GetDirectoryName( destination );
                    if ( !Directory.Exists( destinationFolder ) )
                    {
                        Directory.CreateDirectory( destinationFolder );
                    }


                    // Removed so that File.Move does not fail on an existing file. The copy task
                    // handles an existing destination itself.
                    if ( !(this is PostSharp30CopyWithRetry) && File.Exists( destination ) )
                    {
                        File.Delete( destination );
                    }

                    this.Do( source, destination );
                    return true;
                }
                catch ( Exception e )
                {
                    if ( e.IsLockException() )
                    {
                        Thread.Sleep( 50 );
                        continue;
                    }

                    throw;
                }
            }

            this.Log.LogError( "Cannot {2} file {0} to {1}: one of the files is locked by another process. Waiting {3} ms did not help.", source, destination, this.verb, this.Timeout );
            return false;
        }

        /// <summary>
        /// Appends text such as "The file f is locked by the following process(es): a (12), b (34).
        /// " with lower-cased process names, and appends nothing when no process is reported.
        /// </summary>
        static void AppendLockingProcesses( StringBuilder message, string file )
        {
            bool isFirst = true;
            var processes = FilesInUseDetection.GetProcessesUsingFiles( new[] { file } );

            if ( processes.Count > 0 )
            {
                message.AppendFormat( "The file {0} is locked by the following process(es): ", file );
                foreach ( var process in processes )
                {
                    if ( isFirst )
                    {
                        isFirst = false;
                    }
                    else
                    {
                        message.Append( ", " );
                    }
                    message.AppendFormat( "{0} ({1})", process.ProcessName.ToLowerInvariant(), process.Id );
                }
                message.Append( ". " );
            }
        }
    }
}
