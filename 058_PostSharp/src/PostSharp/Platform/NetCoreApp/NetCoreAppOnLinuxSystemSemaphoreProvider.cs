/*
 * Wraps a POSIX named semaphore handle on Linux so it can be used as an ISystemSemaphore. Each
 * operation goes through LinuxInterop on the stored handle and turns a nonzero return into an
 * exception carrying errno. EINTR is retried in both waits. A timeout becomes an absolute deadline
 * for sem_timedwait. Dispose closes the handle, and the finalizer calls Dispose as a fallback.
 */
using System;
using System.Runtime.InteropServices;
using PostSharp.Platform.NetStandard;

namespace PostSharp.Platform.NetCoreApp
{
    internal class NetCoreAppOnLinuxSystemSemaphoreProvider : ISystemSemaphoreProvider
    {
        private sealed class Semaphore : ISystemSemaphore, IDisposable
        {
            /// <summary>
            /// Native semaphore handle passed to every sem_* call; all methods assume it is valid
            /// and not yet closed.
            /// </summary>
            private unsafe void* ptr;
            private string name;

            /// <summary>
            /// Fallback for an instance that was never disposed; an exception thrown from Dispose
            /// here would surface on the finalizer thread.
            /// </summary>
            ~Semaphore()
            {
                Dispose();
            }

            public unsafe void Dispose()
            {
                if (LinuxInterop.sem_close(this.ptr) != 0)
                {
                    throw new Exception($"Could not close the semaphore. Error code: {Marshal.GetLastWin32Error()}");
                }

                // Runs only after a successful sem_close, so a disposed instance is not closed
                // again by the finalizer.
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Reads the count before posting and returns that earlier value: a count of 2 returns
            /// 2 and leaves the semaphore at 3.
            /// </summary>
            public unsafe int Release()
            {
                int result;
                
                if (LinuxInterop.sem_getvalue(this.ptr, &result) != 0)
                {
                    throw new Exception($"Could not obtain semaphore value. Error code: {Marshal.GetLastWin32Error()}");
                }
                
                if (LinuxInterop.sem_post(this.ptr) != 0)
                {
                    throw new Exception($"Could not release the semaphore. Error code: {Marshal.GetLastWin32Error()}");
                }

                return result;
            }

            public unsafe bool WaitOne()
            {
                while (LinuxInterop.sem_wait(this.ptr) != 0)
                {
                    if (Marshal.GetLastWin32Error() != UnixInterop.EINTR)
                        // recoverable error code - interrupted - try again
                    {
                        throw new Exception($"Could not wait on the semaphore. Error code: {Marshal.GetLastWin32Error()}");
                    }
                }

                return true;
            }

            /// <summary>
            /// Builds the deadline once, so retries after EINTR do not extend the total wait.
            /// </summary>
            public unsafe bool WaitOne(int millisecondsTimeout)
            {
                UnixInterop.timespec endTime = new UnixInterop.timespec();
                var endTimeMs = DateTimeOffset.Now.AddMilliseconds(millisecondsTimeout).ToUnixTimeMilliseconds();

                // Splits Unix milliseconds into seconds and nanoseconds: 12345 ms gives tv_sec 12
                // and tv_nsec 345 * 1,000,000 = 345,000,000.
                endTime.tv_sec = endTimeMs / 1000;
                endTime.tv_nsec = (endTimeMs % 1000) * 1000000;

                while (LinuxInterop.sem_timedwait(this.ptr, &endTime) != 0)
                {
                    int err = Marshal.GetLastWin32Error();
                    
                    // The deadline passed without the semaphore being acquired, which is reported
                    // as false rather than as an error.
                    if (err == UnixInterop.ETIMEDOUT)
                    {
                        return false;
                    }
                    else if (err != UnixInterop.EINTR)
                        // ignore recoverable error code - interrupted - try again
                    {
                        throw new Exception($"Could not wait on the semaphore. Error code: {Marshal.GetLastWin32Error()}");
                    }
                }

                return true;
            }
        }
    }
}
