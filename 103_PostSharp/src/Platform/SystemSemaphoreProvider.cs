/*
 * Serves as the base for platform semaphore providers. Access checks permissions, hands creation
 * or opening of the named semaphore to the subclass, and wraps the result. CrateSemaphoreSecurity
 * builds a shared access rule that subclasses may apply.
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
        protected abstract Semaphore AccessImpl( int initialCount, int maximumCount, string name, out bool createdNew );
        
        public ISystemSemaphore Access(int initialCount, int maximumCount, string name, out bool createdNew)
        {
            PermissionSet permissionSet = new PermissionSet( PermissionState.Unrestricted);
            // Throws SecurityException unless every caller on the stack has unrestricted
            // permissions, before any semaphore is touched.
            permissionSet.Demand();
            // createdNew is false when a semaphore with this name already existed, and then the
            // counts passed here are not applied.
            Semaphore semaphore = this.AccessImpl( initialCount, maximumCount, name, out createdNew );
            return new SystemSemaphore(semaphore);
        }


        protected static SemaphoreSecurity CrateSemaphoreSecurity()
        {
            SemaphoreSecurity securitySettings = new SemaphoreSecurity();
            // WorldSid is the Everyone group, so any account may wait on, release or modify the
            // semaphore.
            securitySettings.AddAccessRule(new SemaphoreAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), SemaphoreRights.FullControl, AccessControlType.Allow));
            return securitySettings;
        }

    }
}
