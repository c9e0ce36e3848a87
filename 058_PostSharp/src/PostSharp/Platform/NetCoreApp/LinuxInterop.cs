/*
 * Declares P/Invoke bindings to the POSIX named-semaphore functions, with one class for Linux and
 * one for macOS. Each class loads them from a different native library. The semaphore providers
 * keep the returned void* handle and pass it back to every other call. SetLastError is set on each
 * import so callers can read errno through Marshal.GetLastWin32Error after a nonzero or null
 * result. The macOS class declares no sem_timedwait, so its provider polls with sem_trywait
 * instead.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Platform.NetCoreApp
{
    class LinuxInterop
    {
        /// <summary>
        /// Library name as it is resolved on Linux; every import in this class is loaded from it.
        /// </summary>
        const string libpthread = "libpthread.so.0";

        /// <summary>
        /// The name is marshalled as an ANSI null-terminated string. The call returns an opaque
        /// semaphore handle that the caller owns until sem_close.
        /// </summary>
        [DllImport(libpthread, CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "sem_open")]
        public static extern unsafe void* sem_open(
            [MarshalAs(UnmanagedType.LPStr)]
            string name,
            int oflag,
            int mode,
            uint init_value);

        [DllImport(libpthread, SetLastError = true)]
        public static extern unsafe int sem_close(void* sem);

        [DllImport(libpthread, SetLastError = true)]
        public static extern unsafe int sem_wait(void* sem);

        [DllImport(libpthread, SetLastError = true)]
        public static extern unsafe int sem_trywait(void* sem);

        /// <summary>
        /// Takes an absolute deadline, not a relative delay; the Linux provider builds that
        /// timespec from the current time plus the timeout.
        /// </summary>
        [DllImport(libpthread, SetLastError = true)]
        public static extern unsafe int sem_timedwait(void* sem, UnixInterop.timespec* abs_timeout);

        [DllImport(libpthread, SetLastError = true)]
        public static extern unsafe int sem_post(void* sem);

        [DllImport(libpthread, SetLastError = true)]
        public static extern unsafe int sem_getvalue(void* sem, int* sval);

        [DllImport(libpthread, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int sem_unlink(string name);
    }
    
    class MacOsInterop
    {
        /// <summary>
        /// Full path to the macOS system library that the imports in this class bind to.
        /// </summary>
        const string libpthread = "/usr/lib/system/libsystem_kernel.dylib";

        [DllImport(libpthread, CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "sem_open")]
        public static extern unsafe void* sem_open(
            [MarshalAs(UnmanagedType.LPStr)]
            string name,
            int oflag,
            int mode,
            uint init_value);

        [DllImport(libpthread, SetLastError = true)]
        public static extern unsafe int sem_close(void* sem);

        [DllImport(libpthread, SetLastError = true)]
        public static extern unsafe int sem_wait(void* sem);

        [DllImport(libpthread, SetLastError = true)]
        public static extern unsafe int sem_trywait(void* sem);

        [DllImport(libpthread, SetLastError = true)]
        public static extern unsafe int sem_post(void* sem);

        [DllImport(libpthread, SetLastError = true)]
        public static extern unsafe int sem_getvalue(void* sem, int* sval);

        [DllImport(libpthread, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int sem_unlink(string name);
    }
}
