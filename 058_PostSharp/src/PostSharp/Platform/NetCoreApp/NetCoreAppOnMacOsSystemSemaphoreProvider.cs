/*
 * Wraps a macOS POSIX semaphore handle so the provider can hand out an ISystemSemaphore backed by
 * native sem_* calls. The nested Semaphore keeps the native pointer and passes it to each
 * MacOsInterop call, turning nonzero results into exceptions that carry the last error code.
 * Blocking waits retry when interrupted, while timed waits poll sem_trywait against a wall-clock
 * deadline.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using PostSharp.Platform.NetStandard;

namespace PostSharp.Platform.NetCoreApp
{
    internal class NetCoreAppOnMacOsSystemSemaphoreProvider : ISystemSemaphoreProvider
    {
        private sealed class Semaphore : ISystemSemaphore, IDisposable
        {
            private unsafe void* ptr;
            private string name;

            /// <summary>
            /// Lets the garbage collector close the handle through Dispose if the caller never
            /// disposes the semaphore.
            /// </summary>
            ~Semaphore()
            {
                Dispose();
            }

            public unsafe void Dispose()
            {
                if (MacOsInterop.sem_close(this.ptr) != 0)
                {
                    throw new Exception($"Could not close the semaphore. Error code: {Marshal.GetLastWin32Error()}");
                }

                // Runs only after a successful close, so a failed close throws first and the
                // finalizer stays registered.
                GC.SuppressFinalize(this);
            }

            public unsafe int Release()
            {
                int result;
                
                // A failure reading the value throws before sem_post runs, so the count is left
                // unchanged.
                if (MacOsInterop.sem_getvalue(this.ptr, &result) != 0)
                {
                    throw new Exception($"Could not obtain semaphore value. Error code: {Marshal.GetLastWin32Error()}");
                }
                
                if (MacOsInterop.sem_post(this.ptr) != 0)
                {
                    throw new Exception($"Could not release the semaphore. Error code: {Marshal.GetLastWin32Error()}");
                }

                return 0;
            }

            public unsafe bool WaitOne()
            {
                // A wait that is interrupted by a signal (EINTR) is retried, and any other error
                // ends the loop with an exception.
                while (MacOsInterop.sem_wait(this.ptr) != 0)
                {
                    if (Marshal.GetLastWin32Error() != UnixInterop.EINTR)
                        // recoverable error code - interrupted - try again
                    {
                        throw new Exception($"Could not wait on the semaphore. Error code: {Marshal.GetLastWin32Error()}");
                    }
                }

                return true;
            }

            public unsafe bool WaitOne(int millisecondsTimeout)
            {
                var startTime = DateTime.Now;
                var endTime = startTime.AddMilliseconds(millisecondsTimeout);

                // Polls instead of blocking. For example, a 100 ms timeout gives about ten 10 ms
                // sleeps, and a timeout of zero or below still tries once before returning false.
                while (MacOsInterop.sem_trywait(this.ptr) != 0)
                {
                    int err = Marshal.GetLastWin32Error();
                    
                    // EAGAIN means the count is currently zero, so polling continues until the
                    // deadline.
                    if (err != OsxInterop.EAGAIN && err != UnixInterop.EINTR)
                        // ignore recoverable error codes - any other means failure
                    {
                        throw new Exception($"Could not wait on the semaphore. Error code: {Marshal.GetLastWin32Error()}");
                    }

                    if (DateTime.Now > endTime)
                    {
                        return false;
                    }
                    
                    Thread.Sleep(10);
                }
 
                return true;

            }
        }
    }
}
