using System.Runtime.CompilerServices;
using PostSharp.Platform;
using PostSharp.Platform.NetFramework;

namespace PostSharp.Settings
{
    /// <summary>
    /// Starts the services of the program when its module loads, as the weaver does for a method marked
    /// <c>[ModuleInitializer]</c>: the settings module of the main line (022 <c>SettingsModule.Initialize</c>) is
    /// left out because it also sets the default backend of a caching engine that no part holds, so its platform
    /// part is done here (the system and platform services, the assembly location service that
    /// <see cref="PostSharp.Sdk.ApplicationInfo"/> asks).
    /// </summary>
    internal static class ModuleInitializer
    {
        [ModuleInitializer]
        internal static void Initialize()
        {
            NetFrameworkDefaultSystemServices.Initialize();
            NetFrameworkDefaultPlatformServices.Initialize();
            SystemServiceLocator.SetService<IAssemblyLocationService>( new NullAssemblyLocationService(), true );
        }
    }
}
