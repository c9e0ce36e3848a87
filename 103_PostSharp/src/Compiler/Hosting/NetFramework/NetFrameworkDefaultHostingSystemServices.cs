/*
 * Initializes the default system and platform services, then registers a DotNet40StrongNameService
 * as the IStrongNameService with the service locator.
 */
using PostSharp.Platform;
using PostSharp.Platform.NetFramework;

namespace PostSharp.Compiler.Hosting.NetFramework
{
    public static class NetFrameworkDefaultHostingSystemServices
    {
        public static void Initialize()
        {
            NetFrameworkDefaultSystemServices.Initialize();
            NetFrameworkDefaultPlatformServices.Initialize();
            SystemServiceLocator.SetService<IStrongNameService>(new DotNet40StrongNameService(), true);
        }
    }
}
