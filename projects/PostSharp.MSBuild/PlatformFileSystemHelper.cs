using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// Creates hard and symbolic links to files; the copy tasks and the compiler runtime directory fall back to
    /// copying when a link cannot be made.
    /// </summary>
    internal static class PlatformFileSystemHelper
    {
        [DllImport( "kernel32.dll", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, SetLastError = true )]
        private static extern bool CreateHardLinkWindows( string fileName, string existingFileName, IntPtr securityAttributes );

        [DllImport( "libc", EntryPoint = "link", SetLastError = true )]
        private static extern int CreateHardLinkUnix( string existingPath, string newPath );

        /// <summary>
        /// Creates <paramref name="destination"/> as a hard link to <paramref name="source"/>. Returns <c>false</c>, with the
        /// reason in <paramref name="exception"/>, when the link cannot be made.
        /// </summary>
        public static bool CreateHardLink( string source, string destination, out Exception exception )
        {
            try
            {
                if ( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
                {
                    if ( !CreateHardLinkWindows( destination, source, IntPtr.Zero ) )
                    {
                        exception = new Win32Exception( Marshal.GetLastWin32Error() );
                        return false;
                    }
                }
                else if ( CreateHardLinkUnix( source, destination ) != 0 )
                {
                    exception = new IOException( $"Cannot create a hard link from '{destination}' to '{source}': error {Marshal.GetLastWin32Error()}." );
                    return false;
                }

                exception = null;
                return true;
            }
            catch ( Exception e ) when ( e is EntryPointNotFoundException || e is DllNotFoundException )
            {
                exception = e;
                return false;
            }
        }

        /// <summary>
        /// Creates <paramref name="destination"/> as a symbolic link to <paramref name="source"/>. Returns <c>false</c>, with
        /// the reason in <paramref name="exception"/>, when the link cannot be made.
        /// </summary>
        public static bool CreateSymbolicLink( string source, string destination, out Exception exception )
        {
            try
            {
                File.CreateSymbolicLink( destination, source );
                exception = null;
                return true;
            }
            catch ( Exception e ) when ( e is IOException || e is UnauthorizedAccessException )
            {
                exception = e;
                return false;
            }
        }
    }
}
