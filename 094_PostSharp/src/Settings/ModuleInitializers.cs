/*
 * Sets up platform services and a default logging backend when the module loads.
 * InitializeSystemServices (order 0) installs the .NET Framework default services and a null
 * assembly-location service, but only if no application-info service is registered yet.
 * InitializeModule (order 1) then makes trace logging the default backend. IntitializeIlMerged
 * runs both in that same order by hand.
 */
namespace PostSharp.Settings
{
    public static class ModuleInitializers
    {
        /// <summary>
        /// For future use.
        /// </summary>
        public static void Initialize()
        {

        }
    
        public static void IntitializeIlMerged()
        {
            // Services must come before the logging backend, matching the ModuleInitializer
            // priorities 0 and 1.
            global::PostSharp.Settings.ModuleInitializers.InitializeSystemServices();
            global::PostSharp.Settings.ModuleInitializers.InitializeModule();
        }
        [global::PostSharp.Aspects.ModuleInitializer( 0 )]
        internal static void InitializeSystemServices()
        {
            // If an application-info service is already registered, nothing here runs, so these
            // defaults never replace services set up earlier.
            if ( ! global::PostSharp.Platform.SystemServiceLocator.TryGetService<global::PostSharp.Sdk.Services.IApplicationInfoService>( out _ ) )
            {
                global::PostSharp.Platform.NetFramework.NetFrameworkDefaultSystemServices.Initialize();
                global::PostSharp.Platform.SystemServiceLocator.SetService<global::PostSharp.Platform.IAssemblyLocationService>( new global::PostSharp.Settings.NullAssemblyLocationService(), true );
            }
        }
        [global::PostSharp.Aspects.ModuleInitializer( 1 )]
        internal static void InitializeModule()
        {
            global::PostSharp.Patterns.Diagnostics.LoggingServices.DefaultBackend = new global::PostSharp.Patterns.Diagnostics.Backends.Trace.TraceLoggingBackend();
        }
    }
}
