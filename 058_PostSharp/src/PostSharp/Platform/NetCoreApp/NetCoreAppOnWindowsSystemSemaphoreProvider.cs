/*
 * Opens or creates a named Windows semaphore and applies the access rules from
 * CreateSemaphoreSecurity only when this call created it. A semaphore that already existed keeps
 * its current access control.
 */
using PostSharp.Platform.NetStandard;
using System.Security.AccessControl;
using System.Threading;

namespace PostSharp.Platform.NetCoreApp
{
    internal class NetCoreAppOnWindowsSystemSemaphoreProvider : NetStandardSystemSemaphoreProvider
    {
        protected override Semaphore AccessImpl(int initialCount, int maximumCount, string name, out bool createdNew)
        {
            var result = new Semaphore(initialCount, maximumCount, name, out createdNew);

            if (createdNew)
            {
                var securitySettings = CreateSemaphoreSecurity();
                result.SetAccessControl(securitySettings);
            }

            return result;
        }
    }
}
