/*
 * Makes destinationFile refer to sourceFile's content, first through an OS hard link made by a
 * native call and otherwise by copying the file. Create returns true when either the link or the
 * copy succeeds, and false only when the copy also throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PostSharp.Compiler.Client
{
    public static class FileSystemHardLink
    {
        [DllImport("Kernel32.dll", EntryPoint = "CreateHardLink", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool CreateHardLinkWin32(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        /// <summary>
        /// link takes the existing path first and the new path second, the reverse of
        /// CreateHardLink's order, and returns 0 on success.
        /// </summary>
        [DllImport("libc.so", EntryPoint="link")]
        static extern int CreateHardLinkUnix(string oldpath, string newpath);

        public static bool Create(string sourceFile, string destinationFile)
        {
            bool success = false;
			
            // On any other platform no link is tried, and the method goes straight to the copy.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    // Any exception from the native call, such as a library that cannot be loaded,
                    // is swallowed and leaves success false, so the copy is tried.
                    success = CreateHardLinkWin32(destinationFile, sourceFile, IntPtr.Zero);
                }
                catch
                { }
            }
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                try
                {
                    success = (CreateHardLinkUnix(sourceFile, destinationFile) == 0);
                }
                catch
                { }
            }

            if (!success)
            {
                // File.Copy is called without overwrite, so an existing destination file makes it
                // throw and the method return false.
                try
                {
                    // fall back to copy
                    File.Copy(sourceFile, destinationFile);
                }
                catch (Exception )
                {
                    return false;
                }
            }
            
            return true;
        }
    }
}
