/*
 * Module initializers run in ascending order: an assembly resolver is hooked up only inside the
 * XDesProc process, then the shared PostSharp settings initialization runs, then logging goes to a
 * trace backend. IntitializeIlMerged runs the resolver step and the shared merged-build
 * initialization directly.
 */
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
    public static void Initialize()
    {
    }

    public static void IntitializeIlMerged()
    {
      InitializeAssemblyResolving();
      ModuleInitializers.IntitializeIlMerged();
    }

    [ModuleInitializer(0)]
    internal static void InitializeAssemblyResolving()
    {
      // The process name is compared case-insensitively, so "xdesproc" also matches.
      if (string.Equals(Process.GetCurrentProcess().ProcessName, "XDesProc", StringComparison.OrdinalIgnoreCase))
        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
    }

    [ModuleInitializer(1)]
    internal static void InitializePostSharpSettings()
    {
      ModuleInitializers.Initialize();
    }


    [ModuleInitializer(2)]
    internal static void InitializeLogging()
    {
      LoggingServices.DefaultBackend = new TraceLoggingBackend();
    }

    private static Assembly CurrentDomain_AssemblyResolve(Object sender, ResolveEventArgs args)
    {
      var assemblyToResolve = new AssemblyName(args.Name);
      // Answers only from assemblies already loaded in the domain; when none matches the requested
      // name, null is returned and the load fails as it would without this handler.
      return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(assemblyToResolve, a.GetName()));
    }
  }
}
