/*
 * Creates a hard link from an existing file to a new path, using the Windows CreateHardLink API or
 * the libc link function depending on the OS. Whenever no link was made, it copies the file
 * instead, and Create returns true as soon as either the link or the copy succeeds.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace PostSharp.Compiler.Client
{
    public static class FileSystemHardLink
    {
        /// <summary>
        /// Windows takes the new link name first and the existing file second, and reports failure
        /// by returning false.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "CreateHardLink", CharSet = CharSet.Unicode)]
        private static extern bool CreateHardLinkWin32(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        [DllImport("libc.so", EntryPoint = "link")]
        private static extern int CreateHardLinkUnix(string oldpath, string newpath);

        public static bool Create(string sourceFile, string destinationFile)
        {
            bool success = false;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    success = CreateHardLinkWin32(destinationFile, sourceFile, IntPtr.Zero);
                }
                catch { }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                try
                {
                    // link takes the existing path first and returns 0 on success, so any other
                    // result leaves success false.
                    success = CreateHardLinkUnix(sourceFile, destinationFile) == 0;
                }
                catch { }
            }

            //Workaround for files on a different partition...
            if (!success)
            {
                try
                {
                    // Also reached on other platforms and when a native call threw, for example
                    // because its library could not be loaded. File.Copy does not overwrite, so an
                    // existing destination makes Create return false.
                    File.Copy(sourceFile, destinationFile);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
