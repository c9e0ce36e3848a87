/*
 * Measures the processor time, user plus kernel, that the calling thread spends between StartCore
 * and StopCore, adding each interval to a running total. The static constructor picks one reader
 * for the platform. On Windows it opens a per-thread handle and calls GetThreadTimes, on Linux it
 * calls getrusage for the thread, and on macOS it asks proc_pidinfo about the OS thread id. Each
 * reader returns a ProcessThreadTimes in 100-nanosecond ticks, or null on any failure, which turns
 * the matching start or stop into a no-op. On any other platform the static constructor throws, so
 * the type cannot be used there.
 */
using PostSharp.Platform.NetStandard;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Utilities
{
    internal class BenchmarkThreadTimeMeasurer : BenchmarkMeasurer
    {
        /// <summary>
        /// Looks up the non-public static getter of Thread.CurrentOSThreadId by reflection. It is
        /// null when the runtime has no such getter, and then the Windows and macOS readers return
        /// null.
        /// </summary>
        private static readonly MethodInfo? getCurrentOSThreadIdMI = typeof( System.Threading.Thread ).GetMethod( "get_CurrentOSThreadId", BindingFlags.NonPublic | BindingFlags.Static );

        /// <summary>
        /// Binds the getter once to a Func&lt;ulong&gt; so each read calls it directly; stays null
        /// when the lookup found nothing.
        /// </summary>
        private static readonly Func<ulong>? GetCurrentOSThreadId = getCurrentOSThreadIdMI != null ? (Func<ulong>) Delegate.CreateDelegate( typeof(Func<ulong>), getCurrentOSThreadIdMI ) : null;
        [DllImport( "kernel32", EntryPoint = "GetCurrentThreadId" )]
        private static extern uint GetCurrentThreadId();

        [DllImport( "kernel32", EntryPoint = "GetThreadTimes", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool GetThreadTimes(BenchmarkThreadTimeMeasurer.SafeThreadHandle handle, out long creation, out long exit, out long kernel, out long user);

        [DllImport( "kernel32", EntryPoint="OpenThread", SetLastError=true)]
        internal static extern BenchmarkThreadTimeMeasurer.SafeThreadHandle OpenThread(uint desiredAccess, bool inheirted, int threadID);

        /// <summary>
        /// Wraps the raw OpenThread and turns a failed open into an exception instead of returning
        /// an invalid handle.
        /// </summary>
        public static BenchmarkThreadTimeMeasurer.SafeThreadHandle OpenThread(int threadId, int access)
        {
            var handle = BenchmarkThreadTimeMeasurer.OpenThread((uint) access, false, threadId);

            // Read at once after the call, before any other interop call can replace the saved
            // error code.
            var errorCode = Marshal.GetLastWin32Error();
            if (handle.IsInvalid)
            {
                if (errorCode == BenchmarkThreadTimeMeasurer.ERROR_INVALID_PARAMETER)
                {
                    throw new InvalidOperationException();
                }

                throw new System.ComponentModel.Win32Exception(errorCode);
            }

            return handle;
        }

        [DllImport( "kernel32", EntryPoint="CloseHandle", SetLastError=true)]
        internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The access right that GetThreadTimes needs on the handle.
        /// </summary>
        private const int THREAD_QUERY_INFORMATION = 64;

        private const int ERROR_INVALID_PARAMETER = 87;

        // Cached thread handle.
        [ThreadStatic]
        private static SafeThreadHandle? cachedThreadHandle;
        /// <summary>
        /// Stored with the handle on the Windows path and compared with the current OS thread id
        /// before each read.
        /// </summary>
        private static ulong cachedOSThreadId;

        /// <summary>
        /// Owns its handle, so disposing or finalizing it runs ReleaseHandle, which closes it with
        /// CloseHandle.
        /// </summary>
        internal sealed class SafeThreadHandle : SafeHandle
        {
            internal SafeThreadHandle() : base( new IntPtr( 0 ), true )
            {
            }

            public override bool IsInvalid
            {
                get
                {
                    // OpenThread reports failure with a zero handle; -1 is rejected as well.
                    return this.handle == IntPtr.Zero || this.handle == new IntPtr( -1 );
                }
            }

            protected override bool ReleaseHandle()
            {
                return BenchmarkThreadTimeMeasurer.CloseHandle( this.handle );
            }
        }

        /// <summary>
        /// Holds the four thread times as 100-nanosecond ticks. On Windows, create and exit are
        /// FILETIME values. Elsewhere they are -1, and only the processor times are read by this
        /// class.
        /// </summary>
        internal readonly struct ProcessThreadTimes
        {
            private readonly long create;
            private readonly long exit;
            private readonly long kernel;
            private readonly long user;

            public ProcessThreadTimes( long create, long exit, long kernel, long user )
            {
                this.create = create;
                this.exit = exit;
                this.kernel = kernel;
                this.user = user;
            }

            public DateTime StartTime
            {
                get
                {
                    return DateTime.FromFileTime( this.create );
                }
            }

            public DateTime ExitTime
            {
                get
                {
                    return DateTime.FromFileTime( this.exit );
                }
            }

            public TimeSpan PrivilegedProcessorTime
            {
                get
                {
                    return new TimeSpan( this.kernel );
                }
            }

            public TimeSpan UserProcessorTime
            {
                get
                {
                    return new TimeSpan( this.user );
                }
            }

            public TimeSpan TotalProcessorTime
            {
                get
                {
                    // For example, 30,000 user ticks plus 20,000 kernel ticks give 50,000 ticks,
                    // or 5 ms.
                    return new TimeSpan( this.user + this.kernel );
                }
            }
        }

        private TimeSpan totalTime;
        private TimeSpan? currentStartUserTime;
        private TimeSpan? currentStartKernelTime;

        static BenchmarkThreadTimeMeasurer()
        {
            if ( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
            {
                GetThreadTimesFunc = GetThreadTimesWindows;
            }
            else if ( RuntimeInformation.IsOSPlatform( OSPlatform.Linux ) )
            {
                GetThreadTimesFunc = GetThreadTimesLinux;
            }
            else if ( RuntimeInformation.IsOSPlatform( OSPlatform.OSX ) )
            {
                GetThreadTimesFunc = GetThreadTimesOsx;
            }
            else
            {
                throw new InvalidOperationException();
            }
        }
        /// <summary>
        /// Assigned only by the static constructor and called by StartCore and StopCore.
        /// </summary>
        private static readonly Func<ProcessThreadTimes?> GetThreadTimesFunc;

        private static unsafe ProcessThreadTimes? GetThreadTimesOsx()
        {
            try
            {
                if ( GetCurrentOSThreadId == null ) return null;
                var threadId = GetCurrentOSThreadId();

                var pid = Process.GetCurrentProcess().Id;

                var threadInfo = new OsxInterop.proc_threadinfo();
                var size = sizeof( OsxInterop.proc_threadinfo );

                // proc_pidinfo returns the number of bytes it filled in.
                var error = OsxInterop.proc_pidinfo( pid, OsxInterop.PROC_PIDTHREADINFO, threadId, &threadInfo, size );

                // Any result other than the full struct size counts as failure and falls through
                // to null.
                if (error == size )
                {
                    // Divides by 100 to turn nanoseconds into ticks: 2,500,000 ns of system time
                    // becomes 25,000 ticks, or 2.5 ms.
                    return new ProcessThreadTimes( -1, -1, (long)(threadInfo.pth_system_time / 100), (long)(threadInfo.pth_user_time / 100));
                }
            }
            catch ( Exception reason )
            {
                // Any exception is only traced, if a benchmark trace is set, and the read yields
                // null.
                PostSharp.EarlyTrace.Benchmark?.WriteLine( $"Exception while opening thread handle: {reason}" );
            }

            return null;
        }
        
        private static ProcessThreadTimes? GetThreadTimesWindows()
        {
            try
            {
                var threadIdMaybe = GetCurrentOSThreadId?.Invoke();
                if (!threadIdMaybe.HasValue) return null;

                var threadId = threadIdMaybe.Value;

                // The handle is thread-static, so the first read on each thread opens that
                // thread's own handle.
                if ( cachedThreadHandle == null )
                {
                    cachedThreadHandle = OpenThreadHandle(threadId, THREAD_QUERY_INFORMATION);
                    cachedOSThreadId = threadId;
                }
                else
                {
                    // If it is the same thread, close the previous handle and open a new one.
                    if ( cachedOSThreadId == threadId )
                    {
                        cachedThreadHandle.Dispose();
                        cachedThreadHandle = OpenThreadHandle(threadId, THREAD_QUERY_INFORMATION);
                        cachedOSThreadId = threadId;
                    }

                }
                // Kernel and user times from GetThreadTimes are already in 100-nanosecond units,
                // so they pass straight into ProcessThreadTimes.
                if ( !GetThreadTimes( cachedThreadHandle, out var create, out var exit, out var kernel, out var user ) )
                {
                    return null;
                }

                var result = new ProcessThreadTimes( create, exit, kernel, user );
                return result;
            }
            catch ( Exception reason )
            {
                PostSharp.EarlyTrace.Benchmark?.WriteLine( $"Exception while opening thread handle: {reason}" );
            }

            return null;
        }

        /// <summary>
        /// Narrows the 64-bit OS thread id to the int that the OpenThread wrapper takes.
        /// </summary>
        private static SafeThreadHandle OpenThreadHandle(ulong threadId, int access)
        {
            return OpenThread( (int) threadId,  access);
        }

        private static unsafe ProcessThreadTimes? GetThreadTimesLinux()
        {
            try
            {
                var time = new UnixInterop.rusage();
                // RUSAGE_THREAD limits the usage figures to the calling thread; any non-zero
                // return counts as failure.
                var errorCode = UnixInterop.getrusage( UnixInterop.RUSAGE_THREAD, &time );
                if ( errorCode != 0 )
                {
                    return null;
                }

                // Converts seconds and microseconds into ticks. For example, 1 s and 250,000 µs
                // give 10,000,000 + 2,500,000 = 12,500,000 ticks, or 1.25 s. System time goes into
                // the kernel slot and user time into the user slot.
                var result = new ProcessThreadTimes( -1, -1, time.ru_stime.tv_sec * TimeSpan.TicksPerSecond + time.ru_stime.tv_usec * 10, time.ru_utime.tv_sec * TimeSpan.TicksPerSecond + time.ru_utime.tv_usec * 10 );
                return result;
            }
            catch ( Exception reason )
            {
                PostSharp.EarlyTrace.Benchmark?.WriteLine( $"Exception while opening thread handle: {reason}" );
            }

            return null;
        }

        public override TimeSpan Elapsed => this.totalTime;

        /// <summary>
        /// The cast truncates, so 9.8 ms reads as 9.
        /// </summary>
        public override long ElapsedMilliseconds => (long) this.totalTime.TotalMilliseconds;

        /// <summary>
        /// Running only between a StartCore whose read succeeded and the StopCore that clears the
        /// start values.
        /// </summary>
        public override bool IsRunning => this.currentStartUserTime != null;

        public override void StartCore()
        {
            // The times belong to the calling thread, so a start and stop pair only measures that
            // thread if both run on it. If the read fails, nothing is recorded, and the following
            // StopCore does nothing.
            var startTimes = GetThreadTimesFunc();
            if ( startTimes == null )
            {
                return;
            }

            this.currentStartUserTime = startTimes.Value.UserProcessorTime;
            this.currentStartKernelTime = startTimes.Value.PrivilegedProcessorTime;
        }

        public override void StopCore()
        {
            // Without a recorded start there is no interval to close.
            if ( this.currentStartUserTime != null && this.currentStartKernelTime != null )
            {
                var stopTimes = GetThreadTimesFunc();
                if ( stopTimes == null )
                {
                    // If the stop read fails, the start values stay set, so a later StopCore still
                    // measures from the same start.
                    return;
                }

                var userTime = stopTimes.Value.UserProcessorTime - this.currentStartUserTime.Value;

                var kernelTime = stopTimes.Value.PrivilegedProcessorTime - this.currentStartKernelTime.Value;

                // For example, a start at 5 ms user and 1 ms kernel and a stop at 12 ms user and 3
                // ms kernel add 7 + 2 = 9 ms.
                this.totalTime += userTime + kernelTime;

                // Clearing the start values ends the interval, so a second StopCore adds nothing.
                this.currentStartUserTime = null;
                this.currentStartKernelTime = null;
            }
        }
    }
}
