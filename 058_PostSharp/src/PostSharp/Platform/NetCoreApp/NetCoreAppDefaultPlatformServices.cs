/*
 * Registers one set of platform services in SystemServiceLocator the first time Initialize is
 * called, picking implementations by operating system. Windows gets version, mutex-lock,
 * semaphore, cancellation and resource-monitor providers. macOS and every other non-Windows system
 * share the Unix version and lock providers and get disabled cancellation and resource monitoring.
 * They differ only in the semaphore provider. Later calls return without touching the locator.
 */
using System.Runtime.InteropServices;
using System.Threading;
using PostSharp.Platform.NetStandard;

namespace PostSharp.Platform.NetCoreApp
{
    internal static class NetCoreAppDefaultPlatformServices
    {
        /// <summary>
        /// Zero until the first successful compare-exchange sets it to one. It is an int because
        /// Interlocked.CompareExchange needs a ref int, and volatile so the fast check reads a
        /// fresh value.
        /// </summary>
        private static volatile int initialized;

        public static void Initialize()
        {
            // Cheap early exit once registration has been claimed, before paying for the
            // interlocked operation.
            if (initialized != 0)
            {
                return;
            }

            // Only the caller that swaps 0 to 1 performs registration. A concurrent caller that
            // loses the exchange returns at once without waiting for the registration to finish.
            if (Interlocked.CompareExchange(ref initialized, 1, 0) != 0)
            {
                return;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                SystemServiceLocator.SetService<ISystemVersionProvider>(
                    new NetStandardOnWindowsSystemVersionProvider(), true);
                SystemServiceLocator.SetService<ISystemLockProvider>(
                    new NetStandardMutexLockProvider(), true);
                SystemServiceLocator.SetService<ISystemSemaphoreProvider>(
                    new NetCoreAppOnWindowsSystemSemaphoreProvider(), true);
                SystemServiceLocator.SetService<ISystemCancellationProvider>(
                    new NetStandardOnWindowsSystemCancellationProvider(), true);
                SystemServiceLocator.SetService<IResourceMonitorService>(
                    new NetStandardOnWindowsResourceMonitorService(), true);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // macOS gets its own semaphore provider, but its cancellation and resource
                // monitoring are disabled like on other Unix systems.
                SystemServiceLocator.SetService<ISystemVersionProvider>(
                    new NetCoreAppOnUnixSystemVersionProvider(), true);
                SystemServiceLocator.SetService<ISystemLockProvider>(
                    new NetCoreAppOnUnixLockProvider(), true);
                SystemServiceLocator.SetService<ISystemSemaphoreProvider>(
                    new NetCoreAppOnMacOsSemaphoreProvider(), true);
                SystemServiceLocator.SetService<ISystemCancellationProvider>(
                    new NetStandardDisabledSystemCancellationProvider(), true);
                SystemServiceLocator.SetService<IResourceMonitorService>(
                    new NetStandardDisabledResourceMonitorService(), true);
            }
            else
            {
                // Any platform that is neither Windows nor macOS falls through here and gets the
                // Linux semaphore provider.
                SystemServiceLocator.SetService<ISystemVersionProvider>(
                    new NetCoreAppOnUnixSystemVersionProvider(), true);
                SystemServiceLocator.SetService<ISystemLockProvider>(
                    new NetCoreAppOnUnixLockProvider(), true);
                SystemServiceLocator.SetService<ISystemSemaphoreProvider>(
                    new NetCoreAppOnLinuxSemaphoreProvider(), true);
                SystemServiceLocator.SetService<ISystemCancellationProvider>(
                    new NetStandardDisabledSystemCancellationProvider(), true);
                SystemServiceLocator.SetService<IResourceMonitorService>(
                    new NetStandardDisabledResourceMonitorService(), true);
            }
        }
    }
}
