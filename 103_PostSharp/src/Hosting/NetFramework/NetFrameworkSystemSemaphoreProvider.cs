/*
 * Creates or opens a named semaphore on .NET Framework, attaching a security descriptor from the
 * base class.
 */
using System.Security.AccessControl;
using System.Threading;
using PostSharp.Platform;


namespace PostSharp.Hosting.NetFramework
{
    class NetFrameworkSystemSemaphoreProvider : SystemSemaphoreProvider
    {
        protected override Semaphore AccessImpl(int initialCount, int maximumCount, string name, out bool createdNew)
        {
            SemaphoreSecurity securitySettings = CrateSemaphoreSecurity();
            // The descriptor lets accounts other than the creator's open the same named semaphore.
            return new Semaphore( initialCount, maximumCount, name, out createdNew, securitySettings );
        }
    }
}
