/*
 * Opens or creates a named system semaphore and, only when this call created it, applies access
 * control built by the base provider. Existing semaphores opened by name keep whatever access
 * rules they already had.
 */
using System.Threading;

namespace PostSharp.Platform.NetStandard20
{
    internal class NetStandardSystemSemaphoreProvider : SystemSemaphoreProvider
    {
        protected override Semaphore AccessImpl( int initialCount, int maximumCount, string name, out bool createdNew )
        {
            Semaphore semaphore = new Semaphore( initialCount, maximumCount, name, out createdNew );

            // createdNew is false when another process already created a semaphore under this
            // name, so its permissions are left alone.
            if ( createdNew )
            {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'SemaphoreSecurity' is unsupported on: 'ios', 'maccatalyst', 'tvos'

                var semaphoreSecurity = CrateSemaphoreSecurity();

#pragma warning restore CA1416 // This call site is reachable on all platforms. 'SemaphoreSecurity' is unsupported on: 'ios', 'maccatalyst', 'tvos'

                // The rules from CrateSemaphoreSecurity grant the world SID full control, so
                // processes under other accounts can open this semaphore.
                semaphore.SetAccessControl( semaphoreSecurity );
            }

            return semaphore;
        }
    }
}
