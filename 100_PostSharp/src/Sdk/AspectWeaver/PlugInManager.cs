/*
 * Finds, for a given aspect, advice or selector type, the registered aspect weaver plug-in that
 * supplies a matching weaver, pointcut engine, dependency parser, advice analyzer, debugger
 * enhancer or parameter binding factory. One instance lives per project. It is stored as a project
 * tag and built on the first Get, which gathers plug-ins from the project's services into a
 * priority-ordered set. Every lookup walks that set in order, takes the first non-null factory,
 * and memoizes the answer, even a null one, in a dictionary for that kind. Adding any task to the
 * project inserts it if it is a plug-in and empties every cache, so later lookups see the new set.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
using PostSharp.Sdk.AspectWeaver.AdviceParameterBindings;
using PostSharp.Sdk.AspectWeaver.AdviceWeavers;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.AspectWeaver.DebuggerEnhancers;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.AspectWeaver.PointcutEngines;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PostSharp.Sdk.AspectWeaver
{
  internal sealed class PlugInManager
  {
    /// <summary>
    /// The set's order decides which plug-in wins a lookup, because every lookup stops at the first
    /// plug-in that returns a factory.
    /// </summary>
    private readonly SortedSet<AspectWeaverPlugIn> plugins = new SortedSet<AspectWeaverPlugIn>(new PlugInComparer());

    private sealed class PlugInComparer : IComparer<AspectWeaverPlugIn>
    {
      public int Compare(AspectWeaverPlugIn x, AspectWeaverPlugIn y)
      {
        // PlugIns are sorted in the reverse order of their priority so that higher levels (smaller numbers) are first.
        int result = x.Priority.CompareTo(y.Priority);
        // Equal priority alone would make the set treat two plug-ins as duplicates and drop one.
        // So the same instance is the only case reported equal here; other ties fall through to
        // the type name.
        if (result != 0 || ReferenceEquals(x, y))
          return result;

        // Distinct plug-ins with the same priority must all be kept in the set.
        result = string.CompareOrdinal(x.GetType().FullName, y.GetType().FullName);
        if (result != 0)
          return result;

        // Two distinct instances of the same plug-in type are ordered by their identity hash
        // codes, which do not change while the objects live.
        return RuntimeHelpers.GetHashCode(x).CompareTo(RuntimeHelpers.GetHashCode(y));
      }
    }

    /// <summary>
    /// Each cache maps a requested type to the factory found for it, or to null when no plug-in
    /// answered. A miss is therefore not searched again until OnTaskAdded clears the caches.
    /// </summary>
    private readonly Dictionary<ITypeSignature, IFactory<AspectWeaver>> aspectWeaverFactoryCache =
      new Dictionary<ITypeSignature, IFactory<AspectWeaver>>();
    private readonly Dictionary<ITypeSignature, IFactory<AdviceWeaver>> adviceWeaverFactoryCache = 
      new Dictionary<ITypeSignature, IFactory<AdviceWeaver>>();
    private readonly Dictionary<ITypeSignature, IFactory<AdviceWeaver>> dynamicAdviceWeaverFactoryCache =
      new Dictionary<ITypeSignature, IFactory<AdviceWeaver>>();
    private readonly Dictionary<ITypeSignature, IFactory<IPointcutEngine>> selectionEngineFactoryCache =
      new Dictionary<ITypeSignature, IFactory<IPointcutEngine>>();
    private readonly Dictionary<ITypeSignature, IFactory<IAspectDependencyAttributeParser>> aspectDependencyFactoryCache =
      new Dictionary<ITypeSignature, IFactory<IAspectDependencyAttributeParser>>();
    private readonly Dictionary<ITypeSignature, IFactory<IAdviceAnalyzer>> handlerAnalyzerFactoryCache =
      new Dictionary<ITypeSignature, IFactory<IAdviceAnalyzer>>();
    private readonly Dictionary<ITypeSignature, IFactory<IDebuggerAspectEnhancer>> debuggerAspectEnhancerFactoryCache =
      new Dictionary<ITypeSignature, IFactory<IDebuggerAspectEnhancer>>();
    /// <summary>
    /// Unlike the other caches, this one holds created and initialized binding factories rather
    /// than factories that create them.
    /// </summary>
    private readonly Dictionary<ITypeSignature, AdviceParameterBindingFactory> adviceParameterBindingFactoryCache =
      new Dictionary<ITypeSignature, AdviceParameterBindingFactory>();

    private readonly ModuleDeclaration module;
    private readonly Project project;

    private static readonly TagId tagId = TagId.Register("581E78F5-E7C4-4071-9B0C-F1223BCC1800");

    /// <summary>
    /// Lazily creates the single manager for the project; later calls with the same project return
    /// the stored instance and do not rescan its services.
    /// </summary>
    public static PlugInManager Get(Project project)
    {
      PlugInManager plugInManager = project.GetTag<PlugInManager>(tagId);

      if (plugInManager == null)
      {
        plugInManager = new PlugInManager(project);
        project.SetTag(tagId, plugInManager);
      }

      return plugInManager;
    }

    private PlugInManager(Project project)
    {
      this.project = project;

      foreach (AspectWeaverPlugIn plugin in project.GetServices<AspectWeaverPlugIn>())
      {
        // A plug-in from an assembly whose simple name does not start with "PostSharp." is kept
        // only when the user license satisfies LicensedPackages.Constraints. Otherwise error
        // PS0278 naming the plug-in type is written and the plug-in is skipped.
        if (!plugin.GetType().Assembly.GetName().Name.StartsWith("PostSharp.", StringComparison.InvariantCulture))
        {
          IMessageSink messageSink = LicensingMessageSource.Instance;
          if (!LocalLicenseManager.Instance.IsRequirementSatisfiedByUserLicense(messageSink,
            LicensedPackages.Constraints))
          {
            CoreMessageSource.Instance.Write(MessageLocation.Unknown, SeverityType.Error, "PS0278",
              plugin.GetType().FullName);
            continue;
          }
        }

        CoreTrace.AspectWeaver?.WriteLine("Adding weaver factory {{{0}}}.", plugin.GetType().FullName);
        plugins.Add(plugin);
      }

      // The subscription keeps the plug-in set in step with tasks added after construction.
      this.project.Tasks.TaskAdded += OnTaskAdded;
      this.module = project.Module;
    }

    private void OnTaskAdded(object sender, TaskEventArgs e)
    {
      AspectWeaverPlugIn plugin = e.Task as AspectWeaverPlugIn;
      if (plugin != null)
      {
        this.plugins.Add(plugin);
      }

      // Caches are cleared for every added task, plug-in or not. A new plug-in may outrank the one
      // that answered before, or may answer a type that was cached as null.
      this.aspectWeaverFactoryCache.Clear();
      this.adviceWeaverFactoryCache.Clear();
      this.dynamicAdviceWeaverFactoryCache.Clear();
      this.selectionEngineFactoryCache.Clear();
      this.aspectDependencyFactoryCache.Clear();
      this.handlerAnalyzerFactoryCache.Clear();
      this.debuggerAspectEnhancerFactoryCache.Clear();
      this.adviceParameterBindingFactoryCache.Clear();
    }

    public IFactory<AdviceWeaver> GetAdviceWeaverFactory(IType attributeType)
    {
      return this.GetAdviceWeaverFactoryImpl(this.adviceWeaverFactoryCache, attributeType);
    }

    public IFactory<AdviceWeaver> GetDynamicAdviceWeaverFactory(IType attributeType)
    {
      return this.GetAdviceWeaverFactoryImpl(this.dynamicAdviceWeaverFactoryCache, attributeType);
    }

    /// <summary>
    /// Serves both advice weaver lookups, which query the same plug-in method but keep separate
    /// caches.
    /// </summary>
    private IFactory<AdviceWeaver> GetAdviceWeaverFactoryImpl(
      Dictionary<ITypeSignature, IFactory<AdviceWeaver>> cache,
      IType attributeType)
    {
      IFactory<AdviceWeaver> factory;
      // A failed TryGetValue means the key is absent, so the Add below cannot collide. If no
      // plug-in answers, factory ends as null, whether set by TryGetValue or by the last plug-in,
      // and that null is cached.
      if (!cache.TryGetValue(attributeType, out factory))
      {
        foreach (AspectWeaverPlugIn plugin in this.plugins)
        {
          factory = plugin.GetAdviceWeaverFactory(attributeType);
          if (factory != null)
            break;
        }
        cache.Add(attributeType, factory);
      }
      return factory;
    }

    public IPointcutEngine GetSelectionEngine(IType selectorType)
    {
      IFactory<IPointcutEngine> factory;

      if (!this.selectionEngineFactoryCache.TryGetValue(selectorType, out factory))
      {
        foreach (AspectWeaverPlugIn plugin in this.plugins)
        {
          factory = plugin.GetPointcutEngineFactory(selectorType);
          if (factory != null)
            break;
        }
        this.selectionEngineFactoryCache.Add(selectorType, factory);
      }

      // Only the factory is cached; a new engine is created on each call.
      return factory != null ? factory.Create() : null;
    }

    public IAspectDependencyAttributeParser GetAspectDependencyAttributeParser(ITypeSignature selectorType)
    {
      IFactory<IAspectDependencyAttributeParser> factory;

      if (!this.aspectDependencyFactoryCache.TryGetValue(selectorType, out factory))
      {
        foreach (AspectWeaverPlugIn plugin in this.plugins)
        {
          factory = plugin.GetAspectDependencyAttributeParserFactory(selectorType);
          if (factory != null)
            break;
        }
        this.aspectDependencyFactoryCache.Add(selectorType, factory);
      }

      return factory != null ? factory.Create() : null;
    }

    public AspectWeaver GetAspectWeaver(ITypeSignature aspectType)
    {
      IFactory<AspectWeaver> factory;

      if (!this.aspectWeaverFactoryCache.TryGetValue(aspectType, out factory))
      {
        foreach (AspectWeaverPlugIn plugin in this.plugins)
        {
          factory = plugin.GetAspectWeaverFactory(aspectType);
          if (factory != null)
            break;
        }
        this.aspectWeaverFactoryCache.Add(aspectType, factory);
      }

      // Returns null when no plug-in supports aspectType.
      return factory?.Create();
    }

    public IDebuggerAspectEnhancer GetDebuggerAspectEnhancer(IType selectorType)
    {
      IFactory<IDebuggerAspectEnhancer> factory;

      if (!this.debuggerAspectEnhancerFactoryCache.TryGetValue(selectorType, out factory))
      {
        foreach (AspectWeaverPlugIn plugin in this.plugins)
        {
          factory = plugin.GetDebuggerAspectEnhancer(selectorType);
          if (factory != null)
            break;
        }
        this.debuggerAspectEnhancerFactoryCache.Add(selectorType, factory);
      }

      if (factory != null)
      {
        IDebuggerAspectEnhancer debuggerAspectEnhancer = factory.Create();
        // Each new enhancer is initialized with the module captured at construction before it is
        // returned.
        debuggerAspectEnhancer.Initialize(this.module);
        return debuggerAspectEnhancer;
      }
      
      return null;
    }

    public IAdviceAnalyzer GetHandlerAnalyzer(ITypeSignature selectorType)
    {
      IFactory<IAdviceAnalyzer> factory;

      if (!this.handlerAnalyzerFactoryCache.TryGetValue(selectorType, out factory))
      {
        foreach (AspectWeaverPlugIn plugin in this.plugins)
        {
          factory = plugin.GetAdviceAnalyzerFactory(selectorType);
          if (factory != null)
            break;
        }
        this.handlerAnalyzerFactoryCache.Add(selectorType, factory);
      }

      if (factory != null)
      {
        IAdviceAnalyzer analyzer = factory.Create();
        // As with the debugger enhancers, each call creates a new analyzer and initializes it with
        // the module.
        analyzer.Initialize(this.module);
        return analyzer;
      }

      return null;
    }

    public AdviceParameterBindingFactory GetAdviceParameterBindingFactory(ITypeSignature attributeType)
    {
      AdviceParameterBindingFactory factory;
      if (!this.adviceParameterBindingFactoryCache.TryGetValue(attributeType, out factory))
      {
        foreach (AspectWeaverPlugIn plugin in this.plugins)
        {
          IFactory<AdviceParameterBindingFactory> factory2 = plugin.GetAdviceParameterBindingFactory(attributeType);
          if (factory2 != null)
          {
            // The binding factory is created and initialized with the project only once, at the
            // first lookup for this type; later calls return that same instance.
            factory = factory2.Create();
            factory.Initialize(this.project);
            break;
          }
        }

        // A null result is cached too, so a type no plug-in supports is not searched again until
        // the caches are cleared.
        this.adviceParameterBindingFactoryCache.Add(attributeType, factory);
      }
      return factory;
    }
  }
}
