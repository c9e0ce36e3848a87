/*
 * Gathers libc constants, structures and bindings used by the Unix lock and semaphore code: errno
 * values, open flags, permission bits, flock operations, and calls for opening and closing files,
 * advisory locking and reading resource usage.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Platform.NetStandard
{
	internal class UnixInterop
	{
		/// <summary>
		/// Explicit offsets give a 16-byte layout of two 64-bit fields, matching a native timespec
		/// whose fields are 64 bits wide.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct timespec
		{
			[FieldOffset( 0 )]
			public long tv_sec;   /* Seconds */
			[FieldOffset( 8 )]
			public long tv_nsec;  /* Nanoseconds [0 .. 999999999] */
		}
		
		public const int EINTR = 4;
		public const int EAGAIN = 11;
		public const int EEXIST = 17;
		public const int ETIMEDOUT = 110;
		/// <summary>
		/// Same value as EAGAIN, so a check for either matches the same error code.
		/// </summary>
		public const int EWOULDBLOCK = 11;

		public const int O_RDONLY = 0;
		public const int O_WRONLY = 1;
		public const int O_RDWR = 2;
		public const int O_CREAT = 0x40;
		public const int O_EXCL = 0x80;
		public const int O_TRUNC = 0x200;

		/// <summary>
		/// Permission masks OR together: S_IRWXU | S_IRWXG | S_IRWXO is 0x1C0 | 0x38 | 0x7 = 0x1FF,
		/// octal 0777, before the process umask is applied.
		/// </summary>
		public const int S_IRWXU = 0x1C0;
		public const int S_IRUSR = 0x100;
		public const int S_IWUSR = 0x80;
		public const int S_IXUSR = 0x40;

		public const int S_IRWXG = 0x38;
		public const int S_IRGRP = 0x20;
		public const int S_IWGRP = 0x10;
		public const int S_IXGRP = 0x8;

		/// <summary>
		/// C# has no octal literals, so 0007 is decimal 7, the same bits as octal 07.
		/// </summary>
		public const int S_IRWXO = 0007;
		public const int S_IROTH = 0004;
		public const int S_IWOTH = 0002;
		public const int S_IXOTH = 0001;

		
		public const int LOCK_SH = 1; // shared lock
		public const int LOCK_EX = 2; // exclusive lock
		public const int LOCK_NB = 4; // don't block when locking
		public const int LOCK_UN = 8; // unlock
		
		private const string libc = "libc";

		[DllImport( libc, SetLastError = true )]
		public static extern int open( string pathname, int flags );

		/// <summary>
		/// The mode argument only matters when O_CREAT is in flags.
		/// </summary>
		[DllImport( libc, SetLastError = true )]
		public static extern int open( string pathname, int flags, int mode );
		
		[DllImport( libc, SetLastError = true )]
		public static extern int close ( int fd );
		
		// Applies or removes an advisory lock on the file associated with the file descriptor fd.
		[DllImport( libc, SetLastError = true )]
		public static extern int flock (  int fd, int operation );

		public const int RUSAGE_THREAD = 1;

		public struct timeval
		{
			public long tv_sec;
			public long tv_usec;
		}

		public struct rusage
		{
			public timeval ru_utime; /* user CPU time used */
			public timeval ru_stime; /* system CPU time used */
			public long ru_maxrss, ru_ixrss, ru_idrss, ru_isrss, ru_minflt, ru_majflt, ru_nswap;
			public long ru_inblock, ru_oublock, ru_msgsnd, ru_msgrcv, ru_nsignals, ru_nvcsw, ru_nivcsw;
		}

		[DllImport( libc, SetLastError = true )]
		public static extern unsafe int getrusage( int who, rusage* usage );
	}
}
