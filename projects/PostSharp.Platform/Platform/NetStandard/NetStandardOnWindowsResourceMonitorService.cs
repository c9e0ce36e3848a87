/*
 * Asks the Windows Restart Manager which running processes hold any of a list of files open. A
 * session is started and the files are registered with it. The list of affected processes is then
 * fetched, with the buffer grown until it fits, and each process id becomes a Process object. The
 * session is ended in the finally block, so it is closed even when a step throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace PostSharp.Platform.NetStandard
{
    /// <summary>
    /// Finds the processes that hold files open, through the Windows Restart Manager.
    /// </summary>
    internal class NetStandardOnWindowsResourceMonitorService : IResourceMonitorService
    {
        /// <summary>
        /// The Win32 code RmGetList returns when the buffer passed is too small.
        /// </summary>
        private const int ERROR_MORE_DATA = 234;

        public bool IsGetProcessesUsingFilesSupported => true;

        public IList<Process> GetProcessesUsingFiles( IList<string> filePaths )
        {
            int error = RmStartSession( out uint session, 0, Guid.NewGuid().ToString() );
            if ( error != 0 )
            {
                throw new Win32Exception( error, "Could not start a Restart Manager session." );
            }

            try
            {
                // The native call takes an array, so the list is copied into one of the same
                // length.
                string[] files = new string[filePaths.Count];
                filePaths.CopyTo( files, 0 );

                error = RmRegisterResources( session, (uint) files.Length, files, 0, null, 0, null );
                if ( error != 0 )
                {
                    throw new Win32Exception( error, "Could not register the files with the Restart Manager." );
                }

                RM_PROCESS_INFO[] infos = null;
                uint count = 0;
                uint reasons = 0;

                // The first call passes a null buffer and a count of 0. While the call answers
                // ERROR_MORE_DATA, needed holds the number of entries required, so the buffer is
                // reallocated to that size and the call is repeated; the set of processes can
                // change between calls. For example, with three processes, the first call returns
                // 234 with needed 3, and the second fills three entries and returns 0.
                while ( (error = RmGetList( session, out uint needed, ref count, infos, ref reasons )) == ERROR_MORE_DATA )
                {
                    infos = new RM_PROCESS_INFO[needed];
                    count = needed;
                }

                if ( error != 0 )
                {
                    throw new Win32Exception( error, "Could not list the processes using the files." );
                }

                var processes = new List<Process>();
                // The loop is bounded by count, which the last call set to the number of entries
                // filled. When no process holds the files, count stays 0 and the possibly null
                // buffer is never read.
                for ( int i = 0; i < count; i++ )
                {
                    try
                    {
                        processes.Add( Process.GetProcessById( infos[i].Process.dwProcessId ) );
                    }
                    catch ( ArgumentException )
                    {
                        // The process has exited since the list was made.
                    }
                }

                return processes;
            }
            finally
            {
                RmEndSession( session );
            }
        }

        [StructLayout( LayoutKind.Sequential )]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public FILETIME ProcessStartTime;
        }

        [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            /// <summary>
            /// ByValTStr with SizeConst keeps these as fixed inline arrays of 256 and 64 UTF-16
            /// characters, so the struct has the same size as the native one.
            /// </summary>
            [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 256 )] public string strAppName;
            [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 64 )] public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            /// <summary>
            /// Marshalled as a 4-byte Win32 BOOL to match the native layout.
            /// </summary>
            [MarshalAs( UnmanagedType.Bool )] public bool bRestartable;
        }

        [DllImport( "rstrtmgr.dll", CharSet = CharSet.Unicode )]
        private static extern int RmStartSession( out uint pSessionHandle, int dwSessionFlags, string strSessionKey );

        [DllImport( "rstrtmgr.dll" )]
        private static extern int RmEndSession( uint pSessionHandle );

        [DllImport( "rstrtmgr.dll", CharSet = CharSet.Unicode )]
        private static extern int RmRegisterResources( uint pSessionHandle, uint nFiles, string[] rgsFilenames, uint nApplications,
                                                       RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames );

        /// <summary>
        /// With [In, Out], the marshaller copies the entries filled by the native code back into
        /// the managed array.
        /// </summary>
        [DllImport( "rstrtmgr.dll" )]
        private static extern int RmGetList( uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
                                             [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons );
    }
}
