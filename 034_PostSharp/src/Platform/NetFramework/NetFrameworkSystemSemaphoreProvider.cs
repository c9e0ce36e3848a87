/*
 * Creates or opens a named system semaphore and wraps it for the semaphore provider interface. Get
 * first demands full trust, then calls the overridable AccessImpl, which creates the semaphore
 * with an access rule that gives the World group full control, so processes under other accounts
 * can open the same name.
 */
using System.Security;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;
using PostSharp.Platform.NetFramework;
using PostSharp.Platform.NetStandard;

namespace PostSharp.Platform.NetFramework
{
    internal class NetFrameworkSystemSemaphoreProvider : ISystemSemaphoreProvider
    {
        public ISystemSemaphore Get( int initialCount, int maximumCount, string name, out bool createdNew )
        {
            // Demanding an unrestricted permission set makes code access security throw if any
            // caller on the stack lacks full trust.
            new PermissionSet( PermissionState.Unrestricted ).Demand();

            var semaphore = this.AccessImpl( initialCount, maximumCount, name, out createdNew );
            var wrapper = new NetStandardSystemSemaphore( semaphore );

            return wrapper;
        }

        protected virtual Semaphore AccessImpl( int initialCount, int maximumCount, string name, out bool createdNew )
        {
            SemaphoreSecurity semaphoreSecurity = CreateSemaphoreSecurity();

            // When a semaphore of this name already exists, createdNew comes back false and that
            // semaphore is opened, so the counts passed here are not applied.
            Semaphore semaphore = new Semaphore( initialCount: initialCount, maximumCount: maximumCount, name: name, createdNew: out createdNew, semaphoreSecurity: semaphoreSecurity );

            return semaphore;
        }

        protected static SemaphoreSecurity CreateSemaphoreSecurity()
        {
            var semaphoreSecurity = new SemaphoreSecurity();
            semaphoreSecurity.AddAccessRule( new SemaphoreAccessRule( new SecurityIdentifier( WellKnownSidType.WorldSid, null ), SemaphoreRights.FullControl, AccessControlType.Allow ) );

            return semaphoreSecurity;
        }
    }
}
