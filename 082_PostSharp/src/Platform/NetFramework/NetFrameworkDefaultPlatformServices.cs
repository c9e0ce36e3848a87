using System.Threading;
using PostSharp.Platform.NetStandard;

namespace PostSharp.Platform.NetFramework
{
    public static class NetFrameworkDefaultPlatformServices
    {
        private static volatile int initialized;

        /// <summary>
        /// Initializes the <see cref="SystemServiceLocator"/> with the services provided by this platform, registered
        /// as persistent services. Subsequent calls to this method have no effect.
        /// </summary>
        public static void Initialize()
        {
            // A cheap check of the volatile flag for the common case where setup has already run.
            if ( initialized != 0 )
            {
                return;
            }

            // Only the thread that flips the flag from 0 to 1 registers the services. A concurrent
            // caller can return before that registration has finished.
            if ( Interlocked.CompareExchange( ref initialized, 1, 0 ) != 0 )
            {
                return;
            }

            // Off Windows (Mono on Linux or macOS) and on .NET Core, the providers are chosen by operating system.
#if NETFRAMEWORK
            if ( !System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform( System.Runtime.InteropServices.OSPlatform.Windows ) )
#endif
            {
                NetCoreApp.NetCoreAppDefaultPlatformServices.Initialize();
                return;
            }
#if NETFRAMEWORK

            // Registered as persistent, so any instance already active for a type stays in use.
            SystemServiceLocator.SetService<ISystemVersionProvider>( new NetStandardOnWindowsSystemVersionProvider(), true );

            SystemServiceLocator.SetService<ISystemLockProvider>( new NetStandardMutexLockProvider(), true );

            SystemServiceLocator.SetService<ISystemSemaphoreProvider>( new NetFrameworkSystemSemaphoreProvider(), true );

            SystemServiceLocator.SetService<ISystemCancellationProvider>( new NetStandardOnWindowsSystemCancellationProvider(), true );

            SystemServiceLocator.SetService<IResourceMonitorService>( new NetStandardOnWindowsResourceMonitorService(), true );
#endif
        }
    }
}
