/*
 * Copy variant of the retrying task. Do copies only when the destination is missing or older than
 * the source. When UseHardLink is set it first tries an NTFS hard link through Kernel32
 * CreateHardLink. It falls back to File.Copy when the call returns false, the entry point is
 * missing, or a lock exception occurs.
 */
using System;
using System.IO;
using PostSharp.Sdk.Utilities;

namespace PostSharp.MSBuild
{
    public class PostSharp30CopyWithRetry : MoveOrCopyWithRetry
    {

        /// <summary>
        /// Static, so it applies to every instance in the process. Once the entry point is missing,
        /// hard links are never tried again.
        /// </summary>
        private static bool entryPointNotFound;

        [System.Runtime.InteropServices.DllImport( "Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode )]
        private static extern bool CreateHardLink( string lpFileName, string lpExistingFileName,
                                                   IntPtr lpSecurityAttributes);


        public bool UseHardLink { get; set; }

        public PostSharp30CopyWithRetry()
            : base( "copy" )
        {



        }


        internal override void Do( string source, string destination )
        {
            bool destinationExists = File.Exists(destination);

            // Copies only when the source's last write time is strictly later than the
            // destination's.
            if(!destinationExists || File.GetLastWriteTime(source) > File.GetLastWriteTime(destination))
            {
                if(this.UseHardLink && !entryPointNotFound)
                {
                    if (destinationExists)
                    {
                        // CreateHardLink fails when the link path already exists, so the old
                        // destination is removed first.
                        File.Delete(destination);
                    }

                    try
                    {
                        if(CreateHardLink(Path.GetFullPath(destination), Path.GetFullPath(source), IntPtr.Zero))
                        {
                            return;
                        }
                    }
                    catch(EntryPointNotFoundException)
                    {
                        entryPointNotFound = true;
                        // ignore
                    }
                    catch(Exception e)
                    {
                        // Lock failures fall through to File.Copy. Other exceptions reach
                        // ProcessFile, which rethrows them.
                        if ( !PathUtility.IsLockException( e ) )
                            throw;
                    }
                }

                // Overwrite is allowed because a destination may still exist at this point.
                File.Copy(source, destination, true);
            }
        }

    

        
    }
}
