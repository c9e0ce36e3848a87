/*
 * Lists the processes that hold any of the given files open by asking the Windows Restart Manager.
 * A session is started, the files are registered in it, the affected-process list is read, and the
 * session is ended on every path. Each native call returns a Win32 error code, and any nonzero
 * code other than the resize signal becomes an InvalidOperationException. The private structs
 * mirror the native layouts that RmGetList fills, and only the process id is read from them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.User
{
    /// <summary>
    /// Finds the processes that hold files open, through the Windows Restart Manager (no part holds this class;
    /// written from its caller, <c>VsxInstaller.GetLockingProcesses</c>, which treats a failure as "unknown").
    /// </summary>
    internal static class FilesInUseDetection
    {
        public static IList<Process> GetProcessesUsingFiles( string[] files )
        {
            // A fresh key is used for each call. A failure here throws before the try, so there is
            // no session to end.
            int error = RmStartSession( out uint session, 0, Guid.NewGuid().ToString() );
            if ( error != 0 )
            {
                throw new InvalidOperationException( "RmStartSession failed: " + error );
            }

            try
            {
                error = RmRegisterResources( session, (uint) files.Length, files, 0, null, 0, null );
                if ( error != 0 )
                {
                    throw new InvalidOperationException( "RmRegisterResources failed: " + error );
                }

                // The first call passes count 0 and no array, so the API reports only the size
                // needed. For example, needed 3 gives an array of 3 and a second call, and the
                // loop repeats if processes are added in between. On success count holds the
                // entries filled, so with no processes infos stays null and the loop below never
                // runs.
                uint needed = 0, count = 0, reasons = 0;
                RM_PROCESS_INFO[] infos = null;
                const int errorMoreData = 234;
                while ( ( error = RmGetList( session, out needed, ref count, infos, ref reasons ) ) == errorMoreData )
                {
                    count = needed;
                    infos = new RM_PROCESS_INFO[count];
                }

                if ( error != 0 )
                {
                    throw new InvalidOperationException( "RmGetList failed: " + error );
                }

                var processes = new List<Process>();
                for ( int i = 0; i < count; i++ )
                {
                    try
                    {
                        processes.Add( Process.GetProcessById( infos[i].Process.dwProcessId ) );
                    }
                    catch ( ArgumentException )
                    {
                        // The process has exited meanwhile.
                    }
                }

                return processes;
            }
            finally
            {
                // This runs after every started session, including when one of the throws above
                // fires.
                RmEndSession( session );
            }
        }

        /// <summary>
        /// Field order and marshalling must match the native structures, or the array entries
        /// RmGetList writes would be misread.
        /// </summary>
        [StructLayout( LayoutKind.Sequential )]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 256 )] public string strAppName;
            [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 64 )] public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs( UnmanagedType.Bool )] public bool bRestartable;
        }

        [DllImport( "rstrtmgr.dll", CharSet = CharSet.Unicode )]
        private static extern int RmStartSession( out uint pSessionHandle, int dwSessionFlags, string strSessionKey );

        [DllImport( "rstrtmgr.dll" )]
        private static extern int RmEndSession( uint pSessionHandle );

        [DllImport( "rstrtmgr.dll", CharSet = CharSet.Unicode )]
        private static extern int RmRegisterResources( uint pSessionHandle, uint nFiles, string[] rgsFilenames, uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames );

        [DllImport( "rstrtmgr.dll" )]
        private static extern int RmGetList( uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons );
    }
}
