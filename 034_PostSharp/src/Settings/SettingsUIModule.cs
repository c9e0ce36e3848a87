/*
 * Runs once per application domain as a PostSharp module initializer. It registers directory,
 * platform and assembly-location services and sets a trace logging backend. Inside a process named
 * XDesProc, it also resolves failed assembly loads from assemblies already loaded in the domain.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Backends.Trace;
using PostSharp.Platform;
using PostSharp.Platform.NetFramework;

namespace PostSharp.Settings
{
    /// <summary>
    /// Implements module initialization and service provisioning.
    /// </summary>
    public static class SettingsUIModule
    {
        /// <summary>
        /// Guards the initialized flag so that concurrent calls register the services only once.
        /// </summary>
        private static readonly object sync = new object();
        private static bool initialized;


        [PostSharp.Aspects.ModuleInitializer( 0 )]
        public static void Initialize()
        {
            lock ( sync )
            {
                if ( initialized )
                {
                    return;
                }

                SystemServiceLocator.SetService<ICommonDirectoryProvider>( new CommonDirectoryProvider(), true );
                NetFrameworkDefaultSystemServices.Initialize();
                NetFrameworkDefaultPlatformServices.Initialize();

                SystemServiceLocator.SetService<IAssemblyLocationService>( new NullAssemblyLocationService(), true );

                LoggingServices.DefaultBackend = new TraceLoggingBackend();

                // The process name is compared case-insensitively. The flag check above keeps this
                // handler from being attached twice.
                if ( string.Equals( Process.GetCurrentProcess().ProcessName, "XDesProc", StringComparison.OrdinalIgnoreCase ) )
                {
                    AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                }

                // This is set only after every step has succeeded, so an exception partway through
                // leaves the flag false and a later call runs the whole setup again.
                initialized = true;
            }
        }

        /// <summary>
        /// Returns the first loaded assembly whose name satisfies ReferenceMatchesDefinition for
        /// the requested name, or null when none matches, which lets the load fail as usual.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve( object sender, ResolveEventArgs args )
        {
            AssemblyName assemblyName = new AssemblyName( args.Name );

            return
                AppDomain.CurrentDomain.GetAssemblies()
                         .FirstOrDefault(
                             a =>
                             AssemblyName.ReferenceMatchesDefinition( assemblyName, a.GetName() ) );
        }
    }
}
