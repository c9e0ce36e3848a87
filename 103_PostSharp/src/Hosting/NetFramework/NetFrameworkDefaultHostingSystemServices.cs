namespace PostSharp.Hosting.NetFramework
{
    using System;
    using PostSharp.Platform;
    using PostSharp.Platform.NetFramework;

    /// <summary>
    /// Defines a static method <see cref="Initialize"/> that can initialize default .NET implementations of all abstract services in the current AppDomain.
    /// </summary>
    public static class NetFrameworkDefaultHostingSystemServices
    {
        public static void Initialize()
        {
            NetFrameworkDefaultSystemServices.Initialize();
            NetFrameworkDefaultPlatformServices.Initialize();
            SystemServiceLocator.SetService<IDebuggingService>( new NetFrameworkDebuggingService(), true );
            SystemServiceLocator.SetService<IStrongNameService>( new DotNet40StrongNameService(), true );
        }
    }
}
