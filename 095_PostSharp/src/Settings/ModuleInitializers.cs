/*
 * Sets up platform services and the default logging backend when the module loads: system services
 * first (order 0), then a trace logging backend (order 1). IntitializeIlMerged runs the same two
 * steps in the same order for callers that invoke it directly.
 */
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Backends.Trace;
using PostSharp.Platform;
using PostSharp.Platform.NetFramework;
using PostSharp.Sdk.Services;
using global::System;

namespace PostSharp.Settings
{
    public static class ModuleInitializers
    {
        public static void Initialize()
        {
        }

        public static void IntitializeIlMerged()
        {
            InitializeSystemServices();
            InitializeModule();
        }

        [ModuleInitializer(0)]
        internal static void InitializeSystemServices()
        {
            IApplicationInfoService applicationInfoService;
            // The .NET Framework defaults are installed only when no IApplicationInfoService is
            // registered yet, so a host that already supplied its services keeps them.
            bool hasIntrinsicSystemServices = SystemServiceLocator.TryGetService<IApplicationInfoService>( out applicationInfoService );

            if ( !hasIntrinsicSystemServices )
            {
                NetFrameworkDefaultSystemServices.Initialize();

                // Runs after the defaults are initialized; the service registered here returns
                // null for any assembly.
                SystemServiceLocator.SetService<IAssemblyLocationService>( new NullAssemblyLocationService(), true );
            }
        }

        [ModuleInitializer(1)]
        internal static void InitializeModule()
        {
            LoggingServices.DefaultBackend = new TraceLoggingBackend();
        }
    }
}

namespace PostSharp.Settings
{
    /// <summary>
    /// Returns null for any assembly location.
    /// </summary>
    internal class NullAssemblyLocationService : IAssemblyLocationService
    {
        public string GetAssemblyLocation( Assembly assembly )
        {
            return null;
        }

        /// <summary>
        /// Every call throws NotSupportedException, so locations can't be recorded through this
        /// service.
        /// </summary>
        public void SetAssemblyLocation( Guid guid, string location )
        {
            throw new NotSupportedException();
        }
    }
}
