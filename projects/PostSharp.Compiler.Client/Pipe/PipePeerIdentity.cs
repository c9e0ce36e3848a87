using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace PostSharp.Compiler.Client.Pipe
{
    /// <summary>
    /// The Windows user that a process at one end of a pipe runs as: the pipe server creates its pipes for its own
    /// user only, and serves only clients of that user. Windows-only.
    /// </summary>
    internal sealed class PipePeerIdentity
    {
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint TOKEN_QUERY = 0x0008;

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern IntPtr OpenProcess( uint desiredAccess, bool inheritHandle, int processId );

        [DllImport( "advapi32.dll", SetLastError = true )]
        private static extern bool OpenProcessToken( IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle );

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool CloseHandle( IntPtr handle );

        private PipePeerIdentity( int processId, string userSid )
        {
            this.ProcessId = processId;
            this.UserSid = userSid;
        }

        public int ProcessId { get; }

        /// <summary>
        /// Gets the security identifier of the user, in its string form (<c>S-1-5-…</c>).
        /// </summary>
        public string UserSid { get; }

        public static PipePeerIdentity ForCurrentProcess()
        {
            using ( WindowsIdentity identity = WindowsIdentity.GetCurrent() )
            {
                return new PipePeerIdentity( System.Diagnostics.Process.GetCurrentProcess().Id, identity.User.Value );
            }
        }

        /// <summary>
        /// Gets the user of another process; throws a <see cref="Win32Exception"/> when the process can't be queried.
        /// </summary>
        public static PipePeerIdentity ForProcess( int processId )
        {
            IntPtr process = OpenProcess( PROCESS_QUERY_LIMITED_INFORMATION, false, processId );
            if ( process == IntPtr.Zero )
                throw new Win32Exception( Marshal.GetLastWin32Error() );

            try
            {
                if ( !OpenProcessToken( process, TOKEN_QUERY, out IntPtr token ) )
                    throw new Win32Exception( Marshal.GetLastWin32Error() );

                try
                {
                    using ( WindowsIdentity identity = new WindowsIdentity( token ) )
                    {
                        return new PipePeerIdentity( processId, identity.User.Value );
                    }
                }
                finally
                {
                    CloseHandle( token );
                }
            }
            finally
            {
                CloseHandle( process );
            }
        }
    }
}
