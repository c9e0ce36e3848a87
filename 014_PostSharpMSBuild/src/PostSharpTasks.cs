/*
 * Three MSBuild tasks: one reports a directory derived from where its own assembly is loaded, and
 * two plug into MoveOrCopyWithRetry by overriding Do with a copy or a move. The copy task only
 * acts when the destination is missing or older than the source. With UseHardLink set, it tries a
 * Kernel32 hard link first. If that entry point is missing, it remembers this in a static flag and
 * uses a plain file copy from then on.
 */
#region

using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

#endregion

namespace PostSharp.MSBuild
{
    public sealed class PostSharp21GetDirectory : Task
    {
        private ITaskItem directory;
        [Output]
        public ITaskItem Directory
        {
            get
            {
                return this.directory;
            }
            set
            {
                this.directory = value;
            }
        }
        public override bool Execute()
        {
            // Going up twice from the assembly file gives the parent of its folder, e.g.
            // C:\a\b\x.dll → C:\a\b → C:\a.
            this.directory = new TaskItem(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(GetType().Assembly.Location))));
            return true;
        }
    }

    public class PostSharp21CopyWithRetry : MoveOrCopyWithRetry
    {
        /// <summary>
        /// Static, so it is shared by every instance in the process; once set, hard links are not
        /// attempted again.
        /// </summary>
        private static bool entryPointNotFound;

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateHardLink")]
        private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        internal override void Do(string source, string destination)
        {
            bool destinationExists = File.Exists(destination);

            // Equal write times count as up to date and skip the copy.
            if (!destinationExists || File.GetLastWriteTime(source) > File.GetLastWriteTime(destination))
            {
                if (this.UseHardLink && !entryPointNotFound)
                {
                    if (destinationExists)
                    {
                        // CreateHardLink fails when the target name already exists, so a stale
                        // destination is removed first.
                        File.Delete(destination);
                    }

                    try
                    {
                        if (!CreateHardLink(Path.GetFullPath(destination), Path.GetFullPath(source), IntPtr.Zero))
                        {
                            int error = Marshal.GetLastWin32Error();

                            if (error == 5 || error == 32)      // File access denied or file is being used by another process.
                            {
                                throw new UnauthorizedAccessException();
                            }

                            throw new Win32Exception(string.Format("Cannot create a hardlink: {0}.", error));
                        }
                    }
                    catch (EntryPointNotFoundException)
                    {
                        entryPointNotFound = true;
                    }
                }

                // The flag is read again because the catch may have just set it; in that case
                // control falls through to an ordinary copy.
                if (this.UseHardLink && !entryPointNotFound)
                {
                    return;
                }

                File.Copy(source, destination, true);
            }
        }

        public bool UseHardLink { get; set; }
    }

    public class PostSharp21MoveWithRetry : MoveOrCopyWithRetry
    {
        internal override void Do(string source, string destination)
        {
            File.Move(source, destination);
        }
    }
}
