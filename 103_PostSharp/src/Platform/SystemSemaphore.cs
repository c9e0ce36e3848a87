/*
 * Wraps a Semaphore behind ISystemSemaphore. Each member forwards straight to the wrapped
 * instance, adding no state or checks of its own.
 */
using System;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;

namespace PostSharp.Platform
{
    internal sealed class SystemSemaphore : ISystemSemaphore, IDisposable
    {
        private readonly Semaphore semaphore;

        public SystemSemaphore( Semaphore semaphore )
        {
            this.semaphore = semaphore;
        }

        public bool WaitOne()
        {
            return this.semaphore.WaitOne();
        }

        /// <summary>
        /// Returns false if the timeout elapses before the count could be decremented.
        /// </summary>
        public bool WaitOne(int millisecondsTimeout)
        {
            return this.semaphore.WaitOne( millisecondsTimeout );
        }

        public int Release()
        {
            // Returns the count from before this release. It throws if the count is already at its
            // maximum.
            return this.semaphore.Release();
        }

        public void Dispose()
        {
            this.semaphore.Dispose();
        }
    }
}
