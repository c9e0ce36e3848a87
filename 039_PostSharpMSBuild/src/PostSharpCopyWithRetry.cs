/*
 * Copies a file only when the destination is missing or older than the source. When UseHardLink is
 * set, it first tries to create a hard link. If that fails because the file is locked, it falls
 * back to File.Copy with overwrite.
 */
using System;
using System.IO;
using Microsoft.Build.Framework;
using PostSharp.Compiler.Client;

namespace PostSharp.MSBuild
{
    public class PostSharpCopyWithRetry : MoveOrCopyWithRetry
    {
        /// <summary>
        /// This is set once a hard-link attempt fails with EntryPointNotFoundException. Because it
        /// is static, hard links stay off for every later instance in the process.
        /// </summary>
        private static bool entryPointNotFound;
        
        public PostSharpCopyWithRetry()
            : base("copy" )
        {

        }

        internal override void Do( string source, string destination )
        {
            bool destinationExists = File.Exists(destination);
            
            if ( !destinationExists || File.GetLastWriteTime( source ) > File.GetLastWriteTime( destination ) )
            {              
                if (UseHardLink && !entryPointNotFound)
                {
                    // The stale destination is removed first so the link can take its name.
                    if (destinationExists)
                        File.Delete(destination);

                    Exception e;
                    if (PlatformFileSystemHelper.CreateHardLink(Path.GetFullPath(source), Path.GetFullPath(destination), out e))
                    {
                        return;
                    }

                    // Lock failures fall through to the copy below; any other error is rethrown.
                    if (e is EntryPointNotFoundException)
                    {
                        entryPointNotFound = true;
                    }
                    else if (!PostSharp.Platform.Utilities.FileSystemHelper.IsLockException(e))
                    {
                        throw e;
                    }
                }

                File.Copy( source, destination, true );
            }
        }

        public bool UseHardLink { get; set; }
    }
}
