#region Using Directives

using System;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Runtime.InteropServices;

// ReSharper disable once CheckNamespace
namespace PostSharp.MSBuild
#endregion
{
    /// <summary>
    /// Copying a file with retrying.
    /// </summary>
    public class PostSharp30CopyWithRetry : MoveOrCopyWithRetry
    {
        #region Members

        /// <summary>
        /// Static, so once the hard link entry point is found missing, every later copy in this
        /// process falls back to File.Copy.
        /// </summary>
        private static bool entryPointNotFound;

        [DllImport( "Kernel32.dll", CharSet = CharSet.Unicode )]
        private static extern bool CreateHardLink( String lpFileName, String lpExistingFileName, IntPtr lpSecurityAttributes );

        /// <summary>
        /// Gets or sets a value indicating whether files should be linked with Hard Links instead of being simply copied.
        /// </summary>
        public bool UseHardLink { get; set; }
        
        #endregion
        
        #region Initialization

        /// <summary>
        /// Initializes  a new instance of <see cref="PostSharp30CopyWithRetry"/>.
        /// </summary>
        public PostSharp30CopyWithRetry()
            : base( "copy" )
        {
        }

        #endregion

        /// <summary>
        /// Performs the operation on a given file.
        /// </summary>
        /// <param name="source">Source file.</param>
        /// <param name="destination">Destination file.</param>
        internal override void Do( string source, string destination )
        {
            bool destinationExists = File.Exists( destination );
            // Copies only when the destination is missing or older than the source; otherwise the
            // destination is kept.
            if ( !( destinationExists ) || File.GetLastWriteTime( source ) > File.GetLastWriteTime( destination ) )
            {
                if ( this.UseHardLink && !entryPointNotFound )
                {
                    // CreateHardLink fails when the link path already exists, so the destination
                    // is removed first.
                    if ( destinationExists )
                        File.Delete( destination );

                    try
                    {
                        // A false return falls through to a plain copy.
                        if (CreateHardLink( Path.GetFullPath( destination ), Path.GetFullPath( source ), IntPtr.Zero ))
                            return;
                    }
                    catch ( EntryPointNotFoundException )
                    {
                        entryPointNotFound = true;
                    }
                    catch ( Exception e )
                    {
                        // Lock errors also fall through to File.Copy, which rethrows if still
                        // locked so the caller retries.
                        if ( !IsLockException( e ) )
                            throw;
                    }
                }

                File.Copy( source, destination, true );
            }
        }
    }
}
