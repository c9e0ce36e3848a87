using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Backends.Trace;

namespace PostSharp.Settings
{
    public static class UiModuleInitializers
    {
        /// <summary>
        /// Allows to call the module initializers even if the CLR type initialization mechanism does not consider the containing type 'beforefieldinit'.
        /// </summary>
        public static void Initialize()
        {
        }

        public static void IntitializeIlMerged()
        {
            UiModuleInitializers.InitializeAssemblyResolving();
            PostSharp.Settings.ModuleInitializers.IntitializeIlMerged();
        }

        /// <summary>
        /// Makes sure that assemblies already loaded in the designer process can be resolved.
        /// </summary>
        [ModuleInitializer( 0 )]
        internal static void InitializeAssemblyResolving()
        {
            if ( string.Equals( Process.GetCurrentProcess().ProcessName, "XDesProc", StringComparison.OrdinalIgnoreCase ) )
            {
                AppDomain.CurrentDomain.AssemblyResolve += ( sender, args ) =>
                                                           {
                                                               var name = new AssemblyName( args.Name );
                                                               return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault( a => AssemblyName.ReferenceMatchesDefinition( name, a.GetName() ) );
                                                           };
            }
        }

        /// <summary>
        /// Makes sur that settings are configured.
        /// </summary>
        [ModuleInitializer( 1 )]
        internal static void InitializePostSharpSettings()
        {
            ModuleInitializers.Initialize();
        }

        /// <summary>
        /// Makes sure that logging is properly configured.
        /// </summary>
        [ModuleInitializer( 2 )]
        internal static void InitializeLogging()
        {
            LoggingServices.DefaultBackend = new TraceLoggingBackend();
        }
    }
}
