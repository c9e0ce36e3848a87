/*
 * Hooks the current AppDomain's assembly resolution so that references the runtime cannot bind are
 * found through an AssemblyLocator, for both normal execution and reflection-only loading.
 * Initialize creates the single instance, subscribes its handlers and stores the locator. Dispose
 * unsubscribes them and clears the instance. Each resolve handler first applies the domain's
 * binding policy to the requested name. It then returns a matching assembly already in the domain,
 * or else loads one from the path the locator finds.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using System;
using System.Reflection;

namespace PostSharp.Hosting
{
  [global::System.Reflection.Obfuscation(Exclude = true)]
  internal sealed class AppDomainAssemblyResolver
  {
    /// <summary>
    /// Private so the only instance is the one Initialize creates and publishes through Instance.
    /// </summary>
    private AppDomainAssemblyResolver()
    {
    }
    /// <summary>
    /// Set by Initialize and cleared by Dispose; null means no handlers are currently subscribed.
    /// </summary>
    public static AppDomainAssemblyResolver Instance { get; private set; }
    /// <summary>
    /// Supplies the binding policy, the in-domain lookup and the file search used by both resolve
    /// handlers.
    /// </summary>
    public AssemblyLocator AssemblyLocator { get; private set; }
    [global::System.Reflection.Obfuscation(Exclude = true)]
    public static void Initialize(AssemblyLocator assemblyLocator)
    {
      // A second Initialize without a Dispose in between throws, so the handlers are never
      // subscribed twice.
      if (AppDomainAssemblyResolver.Instance != null)
        throw new InvalidOperationException("The CustomAssemblyBinder has already been initialized.");
      AppDomain currentDomain = AppDomain.CurrentDomain;
      AppDomainAssemblyResolver.Instance = new AppDomainAssemblyResolver();
      // The handlers are bound to this instance, so Dispose must read Instance before clearing it
      // to remove the same delegates.
      currentDomain.AssemblyResolve += new ResolveEventHandler(AppDomainAssemblyResolver.Instance.CurrentDomain_AssemblyResolve);
      currentDomain.ReflectionOnlyAssemblyResolve += new ResolveEventHandler(AppDomainAssemblyResolver.Instance.CurrentDomain_ReflectionOnlyAssemblyResolve);
      currentDomain.AssemblyLoad += new AssemblyLoadEventHandler(AppDomainAssemblyResolver.CurrentDomain_AssemblyLoad);
      AppDomainAssemblyResolver.Instance.AssemblyLocator = assemblyLocator;
    }
    public static void Dispose()
    {
      // Dispose without a prior Initialize, or called twice, does nothing.
      if (AppDomainAssemblyResolver.Instance == null)
        return;
      AppDomain currentDomain = AppDomain.CurrentDomain;
      // A new delegate over the same target and method compares equal, so -= removes the one added
      // in Initialize.
      currentDomain.AssemblyResolve -= new ResolveEventHandler(AppDomainAssemblyResolver.Instance.CurrentDomain_AssemblyResolve);
      currentDomain.ReflectionOnlyAssemblyResolve -= new ResolveEventHandler(AppDomainAssemblyResolver.Instance.CurrentDomain_ReflectionOnlyAssemblyResolve);
      currentDomain.AssemblyLoad -= new AssemblyLoadEventHandler(AppDomainAssemblyResolver.CurrentDomain_AssemblyLoad);
      // Clearing Instance lets Initialize be called again later.
      AppDomainAssemblyResolver.Instance = null;
    }
    private static void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
    {
    }
    private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
      AssemblyLoadHelper.WriteLine("AppDomain.AssemblyResolve: Resolving reference '{0}'.", args.Name);
      // Later lookups use the name produced by the binding policy, not the raw args.Name.
      IAssemblyName assemblyName = this.AssemblyLocator.Domain.DirectReflectionBindingPolicyManager.EvaluatePolicy(AssemblyNameWrapper.GetWrapper(args.Name), true);
      // An assembly already loaded for execution is returned as is, so a second copy is not loaded
      // from disk.
      Assembly assembly = this.AssemblyLocator.FindAssemblyInAppDomain(assemblyName, ReflectionLoadOptions.ForExecution);
      if (assembly != null)
      {
        AssemblyLoadHelper.WriteLine("AppDomain.AssemblyResolve: assembly '{0}' already loaded in the application domain from '{1}'.", args.Name, assembly.Location);
        return assembly;
      }
      // Only when nothing is loaded does the locator search for a file in the runtime-reflection
      // context; null means no file was found.
      string findAssemblyResult = this.AssemblyLocator.FindAssembly(assemblyName, global::PostSharp.Extensibility.AssemblyLoadContext.RuntimeReflection);
      if (findAssemblyResult != null)
      {
        AssemblyLoadHelper.WriteLine("AppDomain.AssemblyResolve: assembly '{0}' located in '{1}'. Loading using AppDomain.LoadFrom.", args.Name, findAssemblyResult);
        return Assembly.LoadFrom(findAssemblyResult);
      }
      AssemblyLoadHelper.WriteLine("AppDomain.AssemblyResolve: assembly '{0}' not found.", args.Name);
      // Returning null tells the runtime that this handler could not resolve the name.
      return null;
    }
    private Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
    {
      AssemblyLoadHelper.WriteLine("AppDomain.ReflectionOnlyAssemblyResolve: Resolving reference '{0}'.", args.Name);
      IAssemblyName assemblyName = this.AssemblyLocator.Domain.DirectReflectionBindingPolicyManager.EvaluatePolicy(AssemblyNameWrapper.GetWrapper(args.Name), true);
      // Mirrors the execution handler step for step, but both lookups and the final load use the
      // reflection-only context, because this event has to be answered with a reflection-only
      // assembly.
      Assembly assembly = this.AssemblyLocator.FindAssemblyInAppDomain(assemblyName, ReflectionLoadOptions.ForReflectionOnly);
      if (assembly != null)
      {
        AssemblyLoadHelper.WriteLine("AppDomain.ReflectionOnlyAssemblyResolve: assembly '{0}' already loaded in the application domain from '{1}'.", args.Name, assembly.Location);
        return assembly;
      }
      string findAssemblyResult = this.AssemblyLocator.FindAssembly(assemblyName, global::PostSharp.Extensibility.AssemblyLoadContext.ReflectionOnly);
      if (findAssemblyResult != null)
      {
        AssemblyLoadHelper.WriteLine("AppDomain.ReflectionOnlyAssemblyResolve: assembly '{0}' located in '{1}'. Loading using AppDomain.ReflectionOnlyLoadFrom.", args.Name, findAssemblyResult);
        return Assembly.ReflectionOnlyLoadFrom(findAssemblyResult);
      }
      AssemblyLoadHelper.WriteLine("AppDomain.ReflectionOnlyAssemblyResolve: assembly '{0}' not found.", args.Name);
      return null;
    }
  }
}
