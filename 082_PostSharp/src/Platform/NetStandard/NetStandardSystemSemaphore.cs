/*
 * Adapts a System.Threading.Semaphore to ISystemSemaphore by forwarding each call unchanged. The
 * wrapper owns the handle and closes it in Dispose.
 */
using System.Collections.Concurrent;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;

namespace PostSharp.Platform.NetStandard
{
    /// <summary>
    /// Encapsulates a <see cref="Semaphore"/> as an <see cref="ISystemSemaphore"/>.
    /// </summary>
    internal sealed class NetStandardSystemSemaphore : ISystemSemaphore
    {
        private readonly Semaphore semaphore;

        public NetStandardSystemSemaphore( Semaphore semaphore )
        {
            this.semaphore = semaphore;
        }

        public bool WaitOne()
        {
            return this.semaphore.WaitOne();
        }

        public bool WaitOne( int millisecondsTimeout )
        {
            return this.semaphore.WaitOne( millisecondsTimeout );
        }

        public int Release()
        {
            // Returns the count before the release, and throws SemaphoreFullException when the
            // count is already at its maximum.
            return this.semaphore.Release();
        }

        public void Dispose()
        {
            this.semaphore.Dispose();
        }
    }
}
