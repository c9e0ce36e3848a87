/*
 * Moves or copies files for an MSBuild build, retrying while the destination is locked by another
 * process. Execute takes either one Source/Destination pair or a SourceFiles list placed into
 * DestinationFolder, and hands each pair to ProcessFile. ProcessFile loops until Timeout elapses,
 * calling the subclass's Do and sleeping between attempts whenever IsLockException treats the
 * failure as a lock. A subclass supplies Do and the verb used in messages. On timeout, the error
 * names the processes holding the destination when the OS check passes.
 */
#region Using Directives

using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Reflection;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

// ReSharper disable once CheckNamespace
namespace PostSharp.MSBuild
#endregion

{
    /// <summary>
    /// Move a file or copy a file with retrying.
    /// </summary>
    public abstract class MoveOrCopyWithRetry : Task
    {
        #region Members

        /// <summary>
        /// Inserted as the verb of the final lock error, as in "Cannot {verb} file a to b".
        /// </summary>
        private readonly string verb;

        /// <summary>
        /// Gets or sets a single source path.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Gets or sets source paths.
        /// </summary>
        public ITaskItem[] SourceFiles { get; set; }

        /// <summary>
        /// Gets or sets a single destination path when <see cref="Source"/> is also used.
        /// </summary>
        public string Destination { get; set; }

        /// <summary>
        /// Gets or sets a destination folder. 
        /// </summary>
        public ITaskItem DestinationFolder { get; set; }

        /// <summary>
        /// Gets or sets the retrying time before failure.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Gets or sets the retrying time before warning.
        /// </summary>
        public int WarningTimeout { get; set; }

        #endregion

        #region Initialization

        /// <summary>
        /// Defaults warn after 100 ms of waiting and fail after 10000 ms; MSBuild sets task
        /// properties after construction, so values from the project override these.
        /// </summary>
        internal MoveOrCopyWithRetry( string verb )
        {
            this.WarningTimeout = 100;
            this.Timeout = 10000;
            this.verb = verb;
        }

        #endregion

        /// <summary>
        /// Performs the operation on a given file.
        /// </summary>
        /// <param name="source">Source file.</param>
        /// <param name="destination">Destination file.</param>
        internal abstract void Do( string source, string destination );

        /// <summary>
        /// Executes the task.
        /// </summary>
        /// <returns></returns>
        public override bool Execute()
        {
            // Source takes precedence: when it is set, SourceFiles and DestinationFolder are
            // ignored.
            if ( !string.IsNullOrEmpty( this.Source ) )
            {
                if ( string.IsNullOrEmpty( this.Destination ) )
                {
                    this.Log.LogError( "Property Destination should be set when Source is set." );
                    return false;
                }

                return this.ProcessFile( this.Source, this.Destination );
            }
            else
            {
                if ( this.SourceFiles != null )
                {
                    if ( this.DestinationFolder == null || string.IsNullOrEmpty( this.DestinationFolder.ItemSpec ) )
                    {
                        this.Log.LogError( "Property DestinationFolder should be set when SourceFiles is set." );
                        return false;
                    }

                    // Files are processed in order, and the loop stops at the first failure,
                    // leaving earlier files already moved or copied.
                    foreach ( ITaskItem sourceFile in this.SourceFiles )
                    {
                        string source = Path.GetFullPath( sourceFile.ItemSpec );
                        // The destination keeps the source's file name, so obj\a.dll with folder
                        // bin gives bin\a.dll; the folder itself is not made absolute.
                        string destination = Path.Combine( this.DestinationFolder.ItemSpec, Path.GetFileName( source ) );

                        if ( !this.ProcessFile( source, destination ) )
                        {
                            return false;
                        }
                    }
                }

                // Also reached when neither Source nor SourceFiles is set, so a task with no
                // inputs succeeds.
                return true;
            }
        }

        private bool ProcessFile( string source, string destination )
        {
            // Both limits count from the first attempt; with a Timeout of zero or less the loop
            // never runs, and the lock error below is logged without trying.
            DateTime startTime = DateTime.Now;
            DateTime limitTime = startTime.AddMilliseconds( this.Timeout );
            DateTime warningLimitTime = DateTime.Now.AddMilliseconds( this.WarningTimeout );
            bool isLogged = false;

            while ( DateTime.Now < limitTime )
            {
                // The warning is logged once, and only after WarningTimeout has passed while
                // attempts are still failing.
                if ( DateTime.Now > warningLimitTime && !isLogged )
                {
                    this.Log.LogWarning( @"File ""{0}"" is locked by another process. Waiting until it is released.", destination );
                    isLogged = true;
                }

                try
                {
                    string directory = Path.GetDirectoryName( destination );
                    if ( !string.IsNullOrEmpty( directory ) && !Directory.Exists( directory ) )
                        Directory.CreateDirectory( directory );

                    // Removing the destination first keeps File.Move from failing on an existing
                    // file; a locked destination throws here and is retried. The copy task handles an
                    // existing destination itself.
                    if ( !(this is PostSharp30CopyWithRetry) && File.Exists( destination ) )
                        File.Delete( destination );

                    this.Do( source, destination );

                    return true;
                }
                catch ( Exception e )
                {
                    // Any other exception propagates out of Execute instead of being retried.
                    if ( IsLockException( e ) )
                    {
                        // Locked by another process: wait and retry.
                        Thread.Sleep( 50 );
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            // Processes are looked up only on Windows NT with a major version of 6 or higher;
            // elsewhere a generic message is logged.
            if ( Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6 )
            {
                StringBuilder message = new StringBuilder();
                message.AppendFormat( "Cannot {2} file {0} to {1}: the file is locked by process(es): ", source, destination, this.verb );
                bool first = true;
                
                // Names are joined with commas, giving for example "FOO (12), BAR (34)."; if none
                // is found, the message ends right after the colon.
                foreach ( Process process in FilesInUseDetection.GetProcessesUsingFiles( new[] { destination } ) )
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        message.Append( ", " );
                    }

                    message.AppendFormat( "{0} ({1})", process.ProcessName.ToUpperInvariant(), process.Id );
                }

                message.Append( "." );

                this.Log.LogError( message.ToString() );
            }
            else
            {
                this.Log.LogError( "Cannot {2} file {0} to {1}: the file is locked by another process.", source, destination, this.verb );
            }

            return false;
        }

        protected static bool IsLockException( Exception e )
        {
            bool isLockException = false;
            // Every UnauthorizedAccessException counts as a lock, so access-denied failures are
            // also retried until Timeout.
            if ( e is UnauthorizedAccessException)
            {
                isLockException = true;
            }
            else
            {
                IOException ioe = e as IOException;
                if ( ioe != null )
                {
                    // HResult is read through reflection with both public and non-public binding
                    // flags, then compared as an unsigned value against one specific code.
                    uint hr = (uint) (int) typeof(IOException).GetProperty( "HResult", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic )
                        .GetValue( ioe, null );
                    if ( hr == 0x80070020 )
                    {
                        isLockException = true;
                    }
                }
            }
            return isLockException;
        }
    }
}
