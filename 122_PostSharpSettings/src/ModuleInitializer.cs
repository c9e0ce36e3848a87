using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Backends.Trace;

namespace PostSharp.Settings
{
  internal class ModuleInitializer
  {
    // In the XAML designer process, resolve assemblies to the ones already loaded in the AppDomain.
    [ModuleInitializer( ModuleInitializerOrder.First )]
    public static void InitializeAssemblyResolving()
    {
      if ( string.Equals( Process.GetCurrentProcess().ProcessName, "XDesProc",
                          StringComparison.OrdinalIgnoreCase ) )
        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
    }

    [ModuleInitializer( ModuleInitializerOrder.BeforeFields )]
    public static void InitializeLogging()
    {
      // Mute the default postsharp logging to the console
      // because it can make the VS hang.
      LoggingServices.DefaultBackend = new TraceLoggingBackend();
    }

    private static System.Reflection.Assembly CurrentDomain_AssemblyResolve( object sender,
                                                                             ResolveEventArgs args )
    {
      AssemblyName newName = new AssemblyName( args.Name );

      return
          AppDomain.CurrentDomain.GetAssemblies()
                   .FirstOrDefault( a => AssemblyName.ReferenceMatchesDefinition( newName, a.GetName() ) );
    }
  }
}
