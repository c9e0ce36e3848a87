/*
 * Base for platform-specific providers that open or create named system semaphores. Access demands
 * an unrestricted permission set, then delegates to the subclass's AccessImpl and wraps the
 * resulting Semaphore in a SystemSemaphore. Subclasses can call CrateSemaphoreSecurity to build
 * access rules for semaphores they create.
 */
using System.Security;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;

namespace PostSharp.Platform
{
    internal abstract class SystemSemaphoreProvider : ISystemSemaphoreProvider
    {
        public ISystemSemaphore Access( int initialCount, int maximumCount, string name, out bool createdNew )
        {
            // The demand runs before any semaphore is opened, so a failing demand throws without
            // creating one.
            new PermissionSet( PermissionState.Unrestricted ).Demand();

            return new SystemSemaphore( this.AccessImpl( initialCount, maximumCount, name, out createdNew ) );
        }

        /// <summary>
        /// Implementations must set createdNew to report whether the named semaphore was newly
        /// created.
        /// </summary>
        protected abstract Semaphore AccessImpl( int initialCount, int maximumCount, string name, out bool createdNew );

        /// <summary>
        /// Builds a single allow rule giving the world SID full control over the semaphore.
        /// </summary>
        protected static SemaphoreSecurity CrateSemaphoreSecurity()
        {
            SemaphoreSecurity semaphoreSecurity = new SemaphoreSecurity();

            semaphoreSecurity.AddAccessRule(
                new SemaphoreAccessRule(
                    new SecurityIdentifier( WellKnownSidType.WorldSid, null ),
                    SemaphoreRights.FullControl,
                    AccessControlType.Allow ) );

            return semaphoreSecurity;
        }
    }
}
