/*
 * Declares P/Invoke bindings for Linux to the POSIX named-semaphore functions in glibc's
 * libpthread. SetLastError lets callers read errno through Marshal.GetLastWin32Error after a
 * failing call. The pointer returned by sem_open must later be passed to sem_close, while
 * sem_unlink removes the name itself.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PostSharp.Platform.NetStandard
{
    internal class LinuxInterop
    {
        private const string libpthread = "libpthread.so.0";

        public const int RUSAGE_THREAD = 1;

        [DllImport(libpthread, CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "sem_open")]
        public static extern unsafe void* sem_open([MarshalAs(UnmanagedType.LPStr)] string name,
            int oflag, int mode, uint init_value);

        [DllImport(libpthread, SetLastError = true, EntryPoint = "sem_close")]
        public static extern unsafe int sem_close(void* sem);

        [DllImport(libpthread, SetLastError = true, EntryPoint = "sem_wait")]
        public static extern unsafe int sem_wait(void* sem);

        [DllImport(libpthread, SetLastError = true, EntryPoint = "sem_trywait")]
        public static extern unsafe int sem_trywait(void* sem);

        /// <summary>
        /// POSIX defines abs_timeout as an absolute wall-clock deadline, not a duration, so callers
        /// must add the intended wait to the current time.
        /// </summary>
        [DllImport(libpthread, SetLastError = true, EntryPoint = "sem_timedwait")]
        public static extern unsafe int sem_timedwait(void* sem, UnixInterop.timespec* abs_timeout);

        [DllImport(libpthread, SetLastError = true, EntryPoint = "sem_post")]
        public static extern unsafe int sem_post(void* sem);

        [DllImport(libpthread, SetLastError = true, EntryPoint = "sem_getvalue")]
        public static extern unsafe int sem_getvalue(void* sem, int* sval);

        [DllImport(libpthread, EntryPoint = "sem_unlink", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int sem_unlink(string name);
    }
}
