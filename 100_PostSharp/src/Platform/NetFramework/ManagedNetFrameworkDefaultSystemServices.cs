/*
 * Registers the .NET Framework implementations of assembly loading, location, cache lookup and
 * host configuration with SystemServiceLocator. One loading-service instance serves two
 * interfaces. Building the cache service requires Windows and a loaded CLR runtime.
 */
using PostSharp.Platform.Neutral;
using PostSharp.Reflection;
using PostSharp.Sdk;

namespace PostSharp.Platform.NetFramework;

public static class ManagedNetFrameworkDefaultSystemServices
{
    public static void Initialize()
    {
        var assemblyLoadingService = new ManagedNetFrameworkAssemblyLoadingService();
        SystemServiceLocator.SetService<IAssemblyFileLoadingService>( assemblyLoadingService, true );
        SystemServiceLocator.SetService<IAssemblyLocationService>( assemblyLoadingService, true );

        SystemServiceLocator.SetService<IAssemblyCacheService>( new ManagedNetFrameworkAssemblyCacheService(), true );


        SystemServiceLocator.SetService<IHostConfigurationFileProvider>( new HostConfigurationFileProvider(), true );
    }
}
