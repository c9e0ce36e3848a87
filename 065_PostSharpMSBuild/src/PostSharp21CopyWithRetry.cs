/*
 * Copies a file for the retry base class, optionally as a hard link, and skips the copy when the
 * destination is already at least as new as the source.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PostSharp.MSBuild
{
    public class PostSharp21CopyWithRetry : MoveOrCopyWithRetry
    {
        [DllImport( "Kernel32.dll", CharSet = CharSet.Unicode )]
        private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        public PostSharp21CopyWithRetry()
            : base("copy")
        {
        }

        /// <summary>
        /// Because ProcessFile deletes the destination beforehand, a call from it normally finds no
        /// destination and goes on to copy.
        /// </summary>
        internal override void Do(string source, string destination)
        {
            bool destinationExists = File.Exists(destination);

            // Do not copy if the destination if already up to date - we cannot rely on timestamps in this case.
            if ( !destinationExists || File.GetLastWriteTime (source) > File.GetLastWriteTime (destination) )
            {
            // The static flag is shared by all instances, so after one
            // EntryPointNotFoundException, hard links are never attempted again in the process.
            if (this.UseHardLink && !entryPointNotFound)
            {

                    if ( destinationExists )
                        File.Delete( destination );

                    try
                    {
                        // A false return or a lock exception falls through to the ordinary
                        // overwriting copy below.
                        if (CreateHardLink(Path.GetFullPath(destination), Path.GetFullPath(source), IntPtr.Zero))
                            return;
                    }
                    catch (EntryPointNotFoundException)
                    {
                        entryPointNotFound = true;
                    }
                    catch (Exception e)
                    {
                        if (!IsLockException(e))
                            throw;
                    }

            }



            File.Copy(source, destination, true);
        }
        }

        static bool entryPointNotFound = false;



        public bool UseHardLink { get; set;}
    }
}
