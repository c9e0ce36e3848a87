/*
 * Declares the macOS native entry points for named POSIX semaphores and for reading per-thread
 * kernel info through proc_pidinfo, along with the macOS-specific constants those calls take.
 * Callers open a semaphore with sem_open and check the result against SEM_FAILED. They then wait,
 * post, read and close through the returned pointer, and remove the name with sem_unlink.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PostSharp.Platform.NetStandard
{
    internal class OsxInterop
    {
        /// <summary>
        /// Semaphore imports bind to this absolute library path, while libproc is given by bare
        /// name and left to the runtime's library probing.
        /// </summary>
        private const string libpthread = "/usr/lib/system/libsystem_kernel.dylib";
        private const string libproc = "libproc";

        /// <summary>
        /// Must equal the native name buffer length, or proc_threadinfo's size and layout stop
        /// matching the kernel's struct.
        /// </summary>
        public const int MAXTHREADNAMESIZE = 64;
        /// <summary>
        /// Flavor value that makes proc_pidinfo fill a proc_threadinfo.
        /// </summary>
        public const int PROC_PIDTHREADINFO = 5;

        // macOS values of <fcntl.h>, <errno.h> and <semaphore.h> (UnixInterop holds Linux's).
        public const int O_CREAT = 0x0200;
        public const int O_EXCL = 0x0800;
        public const int EAGAIN = 35;
        /// <summary>
        /// sem_open signals failure with this all-ones pointer rather than null.
        /// </summary>
        public static readonly unsafe void* SEM_FAILED = (void*) -1;

        /// <summary>
        /// SetLastError keeps errno (for example EAGAIN) readable through Marshal.GetLastWin32Error
        /// after a failing call.
        /// </summary>
        [DllImport(libpthread, CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "sem_open")]
        public static extern unsafe void* sem_open([MarshalAs(UnmanagedType.LPStr)] string name,
            int oflag, int mode, uint init_value);

        [DllImport(libpthread, SetLastError = true, EntryPoint = "sem_close")]
        public static extern unsafe int sem_close(void* sem);

        [DllImport(libpthread, SetLastError = true, EntryPoint = "sem_wait")]
        public static extern unsafe int sem_wait(void* sem);

        [DllImport(libpthread, SetLastError = true, EntryPoint = "sem_trywait")]
        public static extern unsafe int sem_trywait(void* sem);

        [DllImport(libpthread, SetLastError = true, EntryPoint = "sem_post")]
        public static extern unsafe int sem_post(void* sem);

        /// <summary>
        /// On success the current count is written through sval.
        /// </summary>
        [DllImport(libpthread, SetLastError = true, EntryPoint = "sem_getvalue")]
        public static extern unsafe int sem_getvalue(void* sem, int* sval);

        [DllImport(libpthread, EntryPoint = "sem_unlink", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int sem_unlink(string name);

        [DllImport(libproc, SetLastError = true, EntryPoint = "proc_pidinfo")]
        public static extern unsafe int proc_pidinfo(int pid, int flavor, ulong arg, proc_threadinfo* buffer, int bufferSize);

        /// <summary>
        /// Fields follow the native order and widths under default sequential layout, so reordering
        /// corrupts what proc_pidinfo copies in.
        /// </summary>
        internal unsafe struct proc_threadinfo
        {

            internal ulong pth_user_time;       /* user run time */
            internal ulong pth_system_time;     /* system run time */
            internal Int32 pth_cpu_usage;      /* scaled cpu usage percentage */
            internal Int32 pth_policy;         /* scheduling policy in effect */
            internal Int32 pth_run_state;      /* run state */
            internal Int32 pth_flags;          /* various flags */
            internal Int32 pth_sleep_time;     /* number of seconds that thread */
            internal Int32 pth_curpri;         /* cur priority*/
            internal Int32 pth_priority;       /* priority*/
            internal Int32 pth_maxpriority;    /* max priority*/
            /// <summary>
            /// Inline fixed buffer keeps the struct blittable for the pointer-based call.
            /// </summary>
            internal fixed byte pth_name[MAXTHREADNAMESIZE];        /* thread name, if any */

        };

    }
}
