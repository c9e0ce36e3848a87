/*
 * Moves or copies files for an MSBuild build, retrying while the destination is locked. Execute
 * takes either one Source and Destination pair, or a list of SourceFiles sent into
 * DestinationFolder, and passes each pair to ProcessFile. ProcessFile calls the subclass's Do
 * repeatedly until it succeeds or Timeout milliseconds pass, and logs a single warning once
 * WarningTimeout has passed. Exceptions that are not lock-related are rethrown at once. After a
 * timeout it logs an error, which names the locking processes on Windows NT 6 or later.
 */
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Diagnostics;
using System.Reflection;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// Base class for tasks supporting retry during file copying or moving. 
    /// </summary>
    public abstract class MoveOrCopyWithRetry : Task
    {
        /// <summary>
        /// Word placed into the error messages as "Cannot {verb} file"; each subclass supplies it
        /// through the constructor.
        /// </summary>
        private readonly string verb;

        /// <summary>
        /// Performs the actual transfer. A lock-related exception thrown here causes a retry, and
        /// any other exception escapes ProcessFile.
        /// </summary>
        internal abstract void Do(string source, string destination);

        /// <summary>
        /// Both defaults are in milliseconds: warn after 100 and give up after 10000. The task can
        /// override them through its properties.
        /// </summary>
        internal MoveOrCopyWithRetry(string verb)
        {
            WarningTimeout = 100;
            this.Timeout = 10000;
            this.verb = verb;
        }

        public string Source { get; set; }

        public ITaskItem[] SourceFiles { get; set; }

        public string Destination { get; set; }

        public ITaskItem DestinationFolder { get; set; }

        public int Timeout { get; set; }

        public int WarningTimeout { get; set; }

        public override bool Execute()
        {
            // Source takes precedence, so SourceFiles is ignored whenever Source is set.
            if ( !String.IsNullOrEmpty( this.Source ) )
            {
                if ( String.IsNullOrEmpty( this.Destination ) )
                {
                    this.Log.LogError( "Property Destination should be set when Source is set." );
                    return false;
                }
                else
                {
                    return this.ProcessFile( this.Source, this.Destination );
                }
            }

            if ( this.SourceFiles != null )
            {
                if ( this.DestinationFolder == null || String.IsNullOrEmpty( this.DestinationFolder.ItemSpec ) )
                {
                    this.Log.LogError( "Property Destination should be set when Source is set." );
                    return false;
                }

                // The loop stops at the first failing file, so later files are not processed. For
                // example, item "obj\a.dll" with DestinationFolder "bin" gives destination
                // "bin\a.dll".
                foreach ( ITaskItem sourceFile in this.SourceFiles )
                {
                    string source = Path.GetFullPath( sourceFile.ItemSpec );
                    string destination = Path.Combine( this.DestinationFolder.ItemSpec, Path.GetFileName( source ) );

                    if ( !this.ProcessFile( source, destination ) )
                        return false;

                }
            }

            // Also reached when neither Source nor SourceFiles is given, so the task succeeds
            // without doing anything.
            return true;

        }

        private bool ProcessFile(string source, string destination)
        {
            // Both deadlines count from the start of this call. If Timeout is zero or negative,
            // the loop never runs and an error is logged without any attempt.
            DateTime timeoutTime = DateTime.Now.AddMilliseconds(this.Timeout);
            DateTime warningTime = DateTime.Now.AddMilliseconds(this.WarningTimeout);
            bool warning = false;
            while (DateTime.Now < timeoutTime)
            {
                // The flag limits the warning to one per file.
                if (DateTime.Now > warningTime && !warning)
                {
                    this.Log.LogWarning( "File \"{0}\" is locked by another process. Waiting until it is released.", destination);
                    warning = true;
                }
                try
                {
                    // Ensure destination folder exists.
                    string destinationFolder = Path.GetDirectoryName(destination);
                    if (!Directory.Exists(destinationFolder))
                    {
                        Directory.CreateDirectory(destinationFolder);
                    }

                    // Ensure the destination file does not exist. The copy task handles an
                    // existing destination itself.
                    if (!(this is PostSharp21CopyWithRetry) && File.Exists(destination))
                    {
                        File.Delete(destination);
                    }

                    this.Do(source, destination);
                    return true;
                }
                catch (Exception e)
                {
                    if (IsLockException(e))
                    {
                        // A 50 ms pause between attempts. With the default 10000 ms timeout this
                        // allows roughly 200 attempts.
                        Thread.Sleep(50);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            // We failed because the file was locked. Let's try to report which process uses it (Windows Vista or later).

            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6)
            {
                StringBuilder message = new StringBuilder();
                message.AppendFormat("Cannot {2} file {0} to {1}: the file is locked by process(es): ", source, destination, verb);
                bool isFirst = true;
                // Only the destination is checked for locking processes. If none are returned, the
                // message ends directly after the colon.
                foreach (Process process in FilesInUseDetection.GetProcessesUsingFiles(new String[] { destination }))
                {
                    if (isFirst)
                    {
                        isFirst = false;
                    }
                    else
                    {
                        message.Append(", ");
                    }

                    message.AppendFormat("{0} ({1})", process.ProcessName.ToUpperInvariant(), process.Id);
                }
                message.Append(".");

                this.Log.LogError(message.ToString());
            }
            else
            {
                this.Log.LogError("Cannot {2} file {0} to {1}: the file is locked by another process.", source, destination, verb);
            }

            return false;
        }


        /// <summary>
        /// UnauthorizedAccessException always counts as a lock. An IOException counts only when its
        /// HResult equals one specific code. Every other exception returns false.
        /// </summary>
        protected static bool IsLockException(Exception e)
        {
            bool retVal = false;
            if (e is UnauthorizedAccessException)
            {
                retVal = true;
            }
            else
            {
                IOException ioException = e as IOException;
                if (ioException != null)
                {

                    // Sadly there is not public way to check if an I/O exceprion is caused because of a lock, 
                    // so we have to do it through reflection.

                    uint hResult = (uint)(int)typeof(IOException).GetProperty("HResult", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ioException, null);
                    if (hResult == 0x80070020)
                    {
                        retVal = true;
                    }
                }
            }

            return retVal;
        }
    }
}
