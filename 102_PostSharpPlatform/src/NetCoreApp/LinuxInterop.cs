/*
 * Declares P/Invoke bindings to the POSIX named-semaphore functions in libpthread.so.0, letting
 * managed code open, wait on, post, query, close and unlink a semaphore shared across processes by
 * name. Each binding sets last error, so a failed call's errno can be read through
 * Marshal.GetLastWin32Error.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Platform.NetCoreApp
{
    // https://linux.die.net/man/3/sem_init
    internal class LinuxInterop
    {
        /// <summary>
        /// On failure this returns SEM_FAILED, not null. Mode and init_value are read only when
        /// oflag includes O_CREAT.
        /// </summary>
        [DllImport( libpthread, EntryPoint = "sem_open", SetLastError = true,
            CharSet = CharSet.Ansi )]
        public static extern unsafe void* sem_open(
            [MarshalAs( UnmanagedType.LPStr )] string name, int oflag, int mode, uint init_value );

        [DllImport( libpthread, EntryPoint = "sem_close", SetLastError = true )]
        public static extern unsafe int sem_close( void* sem );

        [DllImport( libpthread, EntryPoint = "sem_wait", SetLastError = true )]
        public static extern unsafe int sem_wait( void* sem );

        [DllImport( libpthread, EntryPoint = "sem_trywait", SetLastError = true )]
        public static extern unsafe int sem_trywait( void* sem );

        /// <summary>
        /// abs_timeout is an absolute deadline on the realtime clock, not a relative wait.
        /// </summary>
        [DllImport( libpthread, EntryPoint = "sem_timedwait", SetLastError = true )]
        public static extern unsafe int sem_timedwait( void* sem, UnixInterop.timespec* abs_timeout );

        [DllImport( libpthread, EntryPoint = "sem_post", SetLastError = true )]
        public static extern unsafe int sem_post( void* sem );

        [DllImport( libpthread, EntryPoint = "sem_getvalue", SetLastError = true )]
        public static extern unsafe int sem_getvalue( void* sem, int* sval );

        /// <summary>
        /// Removes only the name. Processes that already opened the semaphore keep using it until
        /// they close it.
        /// </summary>
        [DllImport( libpthread, EntryPoint = "sem_unlink", SetLastError = true,
            CharSet = CharSet.Ansi )]
        public static extern int sem_unlink( string name );

        private const string libpthread = "libpthread.so.0";
    }
}
