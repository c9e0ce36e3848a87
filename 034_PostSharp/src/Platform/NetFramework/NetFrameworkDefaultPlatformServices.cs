/*
 * Registers the Windows implementations of the version, lock, semaphore, cancellation,
 * resource-monitor and container-detection services with the service locator, and does so at most
 * once.
 */
using System.Threading;
using PostSharp.Platform.NetStandard;

namespace PostSharp.Platform.NetFramework
{
    public static class NetFrameworkDefaultPlatformServices
    {
        private static volatile int initialized = 0;

        public static void Initialize()
        {
            // A cheap read of the volatile flag skips the atomic exchange once initialization has
            // started.
            if (initialized != 0)
                return;

            // Only the caller that swaps the flag from 0 to 1 performs the registrations; every
            // other caller returns here.
            if (Interlocked.CompareExchange(ref initialized, 1, 0) != 0)
                return;

            SystemServiceLocator.SetService<ISystemVersionProvider>(new NetStandardOnWindowsSystemVersionProvider());
            SystemServiceLocator.SetService<ISystemLockProvider>(new NetStandardMutexLockProvider());
            SystemServiceLocator.SetService<ISystemSemaphoreProvider>(new NetFrameworkSystemSemaphoreProvider());
            SystemServiceLocator.SetService<ISystemCancellationProvider>(new NetStandardOnWindowsSystemCancellationProvider());
            SystemServiceLocator.SetService<IResourceMonitorService>(new NetStandardOnWindowsResourceMonitorService());
            SystemServiceLocator.SetService<IContainerDetectionService>(new NetStandardOnWindowsContainerDetectionService());
        }
    }
}
