/*
 * Wraps a system Semaphore so callers see it only through ISystemSemaphore, forwarding each wait,
 * release and dispose call directly to it.
 */
using System.Threading;

namespace PostSharp.Platform
{
    internal sealed class SystemSemaphore : ISystemSemaphore
    {
        private readonly Semaphore semaphore;

        public SystemSemaphore(Semaphore semaphore)
        {
            this.semaphore = semaphore;
        }

        public bool WaitOne()
        {
            return this.semaphore.WaitOne();
        }

        /// <summary>
        /// Returns false when the timeout elapses without acquiring a slot.
        /// </summary>
        public bool WaitOne(int millisecondsTimeout)
        {
            return this.semaphore.WaitOne(millisecondsTimeout);
        }

        public int Release()
        {
            // Returns the count the semaphore held before this release.
            return this.semaphore.Release();
        }

        public void Dispose()
        {
            this.semaphore.Dispose();
        }
    }
}
