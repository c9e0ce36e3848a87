/*
 * Registers the default platform services and the default logging and caching backends when the
 * module initializer runs.
 */
using PostSharp.Aspects;
using PostSharp.Patterns.Caching;
using PostSharp.Patterns.Caching.Backends;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Backends.Trace;
using PostSharp.Platform;
using PostSharp.Platform.NetFramework;


namespace PostSharp.Settings
{
    /// <summary>
    /// Contains the module initializer of PostSharp.Settings.
    /// </summary>
  public static class SettingsModule
  {
        private static readonly object sync = new object();

        private static bool initialized;

        [ModuleInitializer( 0 )]
        public static void Initialize()
        {
            // The lock and the initialized flag make repeated or concurrent calls register
            // everything only once.
            lock (sync)
            {
                if (initialized) return;

                SystemServiceLocator.SetService<ICommonDirectoryProvider>(new CommonDirectoryProvider(), true);
                NetFrameworkDefaultSystemServices.Initialize();
                NetFrameworkDefaultPlatformServices.Initialize();
                // Assembly location lookups go to NullAssemblyLocationService, so they return
                // null.
                SystemServiceLocator.SetService<IAssemblyLocationService>(new NullAssemblyLocationService(), true);
                // By default, logging writes to a trace backend and caching keeps entries in
                // memory.
                LoggingServices.DefaultBackend = new TraceLoggingBackend();
                CachingServices.DefaultBackend = new MemoryCachingBackend();

                initialized = true;
            }
        }
    }
}
