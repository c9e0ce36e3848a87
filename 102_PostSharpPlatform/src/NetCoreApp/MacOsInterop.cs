/*
 * Declares native bindings to the POSIX named-semaphore functions in the macOS kernel system
 * library, so a caller can create or open a semaphore by name, wait on it with or without
 * blocking, post it, read its count, close the handle and remove the name.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Platform.NetCoreApp
{
	// see https://www.gnu.org/software/libc/manual/html_node/POSIX-Named-Semaphores.html#POSIX-Named-Semaphores
	// see https://www.gnu.org/software/libc/manual/html_node/POSIX-Semaphores.html
	internal unsafe class MacOsInterop
	{
		/// <summary>
		/// An absolute library path, so the loader does not search for the library by name.
		/// </summary>
		private const string libc = "/usr/lib/system/libsystem_kernel.dylib";

		/// <summary>
		/// SetLastError lets Marshal.GetLastWin32Error read errno after a failed call; the returned
		/// pointer is an opaque handle that the other functions take.
		/// </summary>
		[DllImport(libc, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern void* sem_open([MarshalAs(UnmanagedType.LPStr)]string name, int oflag, int mode, uint init_value);

		[DllImport(libc, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
		public static extern int sem_close(void* sem);

		[DllImport(libc, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
		public static extern int sem_wait(void* sem);

		[DllImport(libc, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
		public static extern int sem_trywait(void* sem);

		[DllImport(libc, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
		public static extern int sem_post(void* sem);

		[DllImport(libc, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
		public static extern int sem_getvalue(void* sem, int* sval);

		[DllImport(libc, CallingConvention = CallingConvention.Cdecl, SetLastError = true, CharSet = CharSet.Ansi)]
		public static extern int sem_unlink([MarshalAs(UnmanagedType.LPStr)]string name);
	}
}
