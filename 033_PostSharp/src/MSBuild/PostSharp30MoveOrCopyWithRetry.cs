/*
 * MSBuild tasks that move or copy one file, or a list of files into a folder, retrying while the
 * destination is locked. Execute sends each source/destination pair to ProcessFile, which loops
 * until Timeout ms pass: it creates the destination folder, deletes an existing destination unless
 * this is the copy task, and calls the subclass's Do. Failures judged by IsLockException cause a
 * 50 ms sleep and a retry; one warning is logged after WarningTimeout ms, and an error naming
 * locking processes once time runs out. The copy subclass skips files that are not newer and can
 * hard-link instead of copying.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;


namespace PostSharp.MSBuild
{
    public abstract class MoveOrCopyWithRetry : Task
    {
        private readonly string verb;

        /// <summary>
        /// Gets or sets the full path to the source file or folder.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Gets or sets an array of source files.
        /// </summary>
        public ITaskItem[] SourceFiles { get; set; }

        /// <summary>
        /// Gets or sets the full path of the destination file or folder to which the source file is to be copied.
        /// </summary>
        public string Destination { get; set; }

        public ITaskItem DestinationFolder { get; set; }

        /// <summary>
        /// Performs one attempt; a failure is retried by ProcessFile only if it surfaces as
        /// UnauthorizedAccessException or a sharing-violation IOException.
        /// </summary>
        internal abstract void Do( string source, string destination );

        internal MoveOrCopyWithRetry(string verb)
        {
        	this.verb = verb;

            // Give a warning message after 100 ms.
            this.WarningTimeout = 100;

            // And timeout after 10 s.
            this.Timeout = 10000;
        }


        /// <summary>
        /// Gets or sets the timout in milliseconds in waiting until the file is unlocked.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Milliseconds after which ProcessFile logs a single warning that the destination is
        /// locked; defaults to 100.
        /// </summary>
        public int WarningTimeout { get; set; }



     	/// <summary>
     	/// Source takes precedence, and SourceFiles is then ignored; with neither set the task
     	/// succeeds doing nothing. A list stops at its first failing file, e.g. SourceFiles
     	/// obj\a.dll with DestinationFolder bin targets bin\a.dll.
     	/// </summary>
     	public override bool Execute()
        {
            if ( !string.IsNullOrEmpty( this.Source ) )
            {
                if ( string.IsNullOrEmpty( this.Destination ) )
                {
                    this.Log.LogError("Property Destination should be set when Source is set.");
                    return false;
                }
                else
                {
                    return this.ProcessFile( this.Source, this.Destination );
                }
            }
            else if ( this.SourceFiles != null )
            {
                if ( this.DestinationFolder == null || string.IsNullOrEmpty( this.DestinationFolder.ItemSpec) )
                {
                    this.Log.LogError("Property Destination should be set when Source is set.");
                    return false;
                }
                else
                {
                    foreach ( ITaskItem sourceFile in this.SourceFiles )
                    {
                        string sourcePath = Path.GetFullPath( sourceFile.ItemSpec );
                        string destinationPath = Path.Combine( this.DestinationFolder.ItemSpec, Path.GetFileName( sourcePath ) );

                        if ( !this.ProcessFile( sourcePath, destinationPath ) )
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }



        private bool ProcessFile( string source, string destination )
        {
            // All three times come from one clock reading; with the defaults the warning is due at
            // 100 ms and the abort at 10 s, and a Timeout of zero or less skips the loop and goes
            // straight to the error.
            DateTime now = DateTime.Now, abortTime = now.AddMilliseconds( this.Timeout ), warningTime = now.AddMilliseconds( this.WarningTimeout );
            bool warned = false;

            while ( DateTime.Now < abortTime )
            {
                if ( DateTime.Now > warningTime && !warned )
                {
                    this.Log.LogWarning( "File \"{0}\" is locked by another process. Waiting until it is released.", destination );
                    warned = true;
                }

                try
                {
                    // Make sure we can create parent folde.
                    string destinationFolder = Path.GetDirectoryName( destination );

                    if ( !string.IsNullOrEmpty( destinationFolder ) && !Directory.Exists( destinationFolder ) )
                    {
                        Directory.CreateDirectory( destinationFolder );
                    }

                    // Removed first because File.Move fails when the destination exists. The copy
                    // task handles an existing destination itself.
                    if ( !(this is PostSharp30CopyWithRetry) && File.Exists( destination ) )
                    {
                        File.Delete( destination );
                    }

                    this.Do(source, destination);
                    
                    return true;
                }
                catch ( UnauthorizedAccessException )
                {
                    // Access denied is treated as a lock here without consulting IsLockException,
                    // and retried after 50 ms.
                    Thread.Sleep( 50 );
                }
                catch ( IOException exception )
                {
					if (IsLockException(exception))
					{
					    Thread.Sleep( 50 );
					}    
					else
					{
						// Any other IO failure ends the task with the exception rather than
						// waiting out the timeout.
						throw;
					}    
                }
            }

			// The file cannot be deleted. Find names of processes locking that file.
			if ( Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6 )
            {
                StringBuilder message = new StringBuilder();
                message.AppendFormat( "Cannot {2} file {0} to {1}: the file is locked by process(es): ", source, destination, this.verb );
                bool isFirst = true;
                // Only the destination is queried; process names are upper-cased and comma-joined,
                // e.g. "Cannot copy file a.dll to bin\a.dll: the file is locked by process(es):
                // MSBUILD (4120)."
                foreach ( Process process in FilesInUseDetection.GetProcessesUsingFiles( new[] { destination } ) )
                {
                    if ( isFirst )
                    {
                        isFirst = false;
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

		/// <summary>
		/// Returns true for UnauthorizedAccessException and for an IOException whose HResult is the
		/// sharing-violation code; any other exception or IOException code gives false.
		/// </summary>
		protected static bool IsLockException(Exception e)
		{
			bool isLockException = false;

			if (e is UnauthorizedAccessException)
			{
				// This handles ERROR_ACCESS_DENIED. The file may be read-only itself or the directory may be read-only.
				isLockException = true;
			}
			else
			{
				IOException ioException = e as IOException;
				if (ioException != null)
				{
					// Currently IOException.HResult is inaccessible in .NET 3.5 and lower, so we have to cast to uint and resolve to reflection.
					uint hResult = (uint)(int)typeof (IOException)
						.GetProperty("HResult",
						             BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
						.GetValue(ioException, null);

					// The cast through int to uint keeps the bit pattern of the negative HResult,
					// so it compares correctly with this constant, which lies above int.MaxValue.
					const uint ERROR_SHARING_VIOLATION = 0x80070020;

					if (hResult == ERROR_SHARING_VIOLATION)
					{
						isLockException = true;
					}
				}
			}
			return isLockException;
		}
    }

    public class PostSharp30CopyWithRetry : MoveOrCopyWithRetry
    {
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode )]
        private static extern bool CreateHardLink( string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes );


        /// <summary>
        /// Static, so once CreateHardLink is found missing from Kernel32, every later instance goes
        /// straight to File.Copy.
        /// </summary>
        private static bool entryPointNotFound;

        /// <summary>
        /// When true, Do tries a hard link before falling back to a copy.
        /// </summary>
        public bool UseHardLink { get; set; }

        public PostSharp30CopyWithRetry()
            : base( "copy" )
        {
        }

        internal override void Do( string source, string destination )
        {
            bool destinationExists = File.Exists( destination );

            // Nothing is written when the destination exists and is not older than the source, and
            // ProcessFile still counts that as success.
            if ( !destinationExists || File.GetLastWriteTime( source ) > File.GetLastWriteTime( destination ) )
            {
                // The destination must be deleted in advance.
                if ( this.UseHardLink && !entryPointNotFound )
                {
                    // CreateHardLink fails when the target name exists, so the old destination is
                    // removed first.
                    if ( destinationExists )
                    {
                        File.Delete( destination );
                    }

                    try
                    {
                        // Both paths are made absolute before the native call; a false return,
                        // like a swallowed lock exception, falls through to File.Copy, whose own
                        // lock failures ProcessFile retries.
                        if ( CreateHardLink( Path.GetFullPath( destination ), Path.GetFullPath( source ), IntPtr.Zero ) )
                        {
                            return;
                        }
                    }
                    catch ( EntryPointNotFoundException )
                    {
                        entryPointNotFound = true;
                    }
                    catch ( Exception exception )
                    {
                        // Lock failures are swallowed so the code falls back to File.Copy; others
                        // leave Do.
                        if ( !IsLockException( exception ) )
                            throw;
                    }
                }

                File.Copy( source, destination, true );
            }
        }
    }
}
