/*
 * Creates the named semaphore for the base provider with an access rule that gives everyone full
 * control.
 */
using System.Security.AccessControl;
using System.Threading;
using PostSharp.Platform.NetStandard;

namespace PostSharp.Platform.NetFramework
{
    internal class NetFrameworkSystemSemaphoreProvider : NetStandardSystemSemaphoreProvider
    {
        protected override Semaphore AccessImpl( int initialCount, int maximumCount, [JetBrains.Annotations.NotNull] string name, out bool createdNew )
        {
            var security = CreateSemaphoreSecurity();
            // createdNew tells whether this call created the semaphore or opened an existing one
            // with the same name.
            return new Semaphore( initialCount, maximumCount, name, out createdNew, security );
        }
    }
}
