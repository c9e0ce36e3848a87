/*
 * Resolves weaver-side plug-in objects for a project. Aspect weavers, advice weavers, pointcut
 * engines, aspect dependency parsers and advice analyzers are each looked up by type. One manager
 * is kept per project under a tag and built from every AspectWeaverPlugIn task. Each lookup asks
 * the plug-ins in ascending priority order, takes the first non-null factory, and caches that
 * result per type, including a null result. Most lookups then create a new object from the
 * factory, but the advice weaver lookup returns the factory itself.
 */
using System.Collections.Generic;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// The plug-in manager enables creation of <see cref="IAdviceAnalyzer"/>,
    /// <see cref="IPointcutEngine"/>, <see cref="AspectWeaver"/> and 
    /// <see cref="AdviceWeaver"/> objects.
    /// </summary>
    internal sealed class PlugInManager
    {
        /// <summary>
        /// Key under which the manager is stored on the project. It is registered once, when this
        /// class is initialized.
        /// </summary>
        static readonly TagId tagID = TagId.Register("581E78F5-E7C4-4071-9B0C-F1223BCC1800");

        /// <summary>
        /// Returns the manager already tagged on the project, or builds one and tags it, so later
        /// calls for the same project share its caches.
        /// </summary>
        public static PlugInManager Get(Project project)
        {
            PlugInManager plugInManager = (PlugInManager) project.GetTag(tagID);
            if (plugInManager == null)
            {
                plugInManager = new PlugInManager( project );
                project.SetTag(tagID, plugInManager);
            }
            return plugInManager;
        }

        /// <summary>
        /// Keyed by plug-in priority, so Values enumerate from lowest to highest priority.
        /// SortedList.Add throws ArgumentException if two plug-ins report the same priority.
        /// </summary>
        private readonly SortedList<int, AspectWeaverPlugIn> plugins = new SortedList<int, AspectWeaverPlugIn>();
        /// <summary>
        /// Per-type factory caches. A null entry records that no plug-in handles the type, so later
        /// lookups for it skip the plug-ins entirely.
        /// </summary>
        private readonly Dictionary<ITypeSignature, IFactory<AspectWeaver>> aspectWeaverFactoryCache = new Dictionary<ITypeSignature, IFactory<AspectWeaver>>();
        private readonly Dictionary<ITypeSignature, IFactory<AdviceWeaver>> handlerWeaverFactoryCache = new Dictionary<ITypeSignature, IFactory<AdviceWeaver>>();
        private readonly Dictionary<ITypeSignature, IFactory<IPointcutEngine>> selectionEngineFactoryCache = new Dictionary<ITypeSignature, IFactory<IPointcutEngine>>();
        private readonly Dictionary<ITypeSignature, IFactory<IAspectDependencyAttributeParser>> aspectDependencyFactoryCache = new Dictionary<ITypeSignature, IFactory<IAspectDependencyAttributeParser>>();
        private readonly Dictionary<ITypeSignature, IFactory<IAdviceAnalyzer>> handlerAnalyzerFactoryCache = new Dictionary<ITypeSignature, IFactory<IAdviceAnalyzer>>();

        /// <summary>
        /// Initializes a new <see cref="PlugInManager"/>.
        /// </summary>
        private PlugInManager( Project project )
        {
            foreach ( AspectWeaverPlugIn plugIn in project.Tasks.GetInterfaces<AspectWeaverPlugIn>() )
            {
                CoreTrace.AspectWeaver.WriteLine( "Adding weaver factory {{{0}}}.", plugIn.GetType().FullName );
                this.plugins.Add( plugIn.Priority, plugIn );
            }

            this.module = project.Module;
        }


        /// <summary>
        /// Returns the factory rather than a new weaver, or null when no plug-in handles the type.
        /// The type is cast to ITypeSignature for the cache key, so it must also implement that
        /// interface.
        /// </summary>
        public IFactory<AdviceWeaver> GetHandlerWeaverFactory( IType handlerType )
        {
            IFactory<AdviceWeaver> handlerWeaverFactory;
            if (!this.handlerWeaverFactoryCache.TryGetValue((ITypeSignature) handlerType, out handlerWeaverFactory))
            {
                foreach (AspectWeaverPlugIn plugIn in this.plugins.Values)
                {
                    // Plug-ins are asked in priority order, and the first non-null factory wins.
                    // If every plug-in returns null, the variable is left null and null is cached.
                    handlerWeaverFactory = plugIn.GetAdviceWeaverFactory(handlerType);

                    if (handlerWeaverFactory != null) break;
                }

                this.handlerWeaverFactoryCache.Add((ITypeSignature) handlerType, handlerWeaverFactory);
            }

            return handlerWeaverFactory;
        }

        /// <summary>
        /// Caching works the same way as for advice weavers, but a new engine is created on every
        /// call. The result is null when no plug-in supplies a factory.
        /// </summary>
        public IPointcutEngine GetSelectionEngine(IType selectorType)
        {
            IFactory<IPointcutEngine> factory;
            if (!this.selectionEngineFactoryCache.TryGetValue((ITypeSignature) selectorType, out factory))
            {
                foreach (AspectWeaverPlugIn plugIn in this.plugins.Values)
                {
                    factory = plugIn.GetPointcutEngineFactory(selectorType);

                    if (factory != null) break;
                }

                this.selectionEngineFactoryCache.Add((ITypeSignature) selectorType, factory);
            }

            if (factory == null) return null;
            return factory.Create();
        }

        /// <summary>
        /// Resolves a dependency attribute parser for the given type with the same first-match
        /// cache. It returns a new parser per call, or null.
        /// </summary>
        public IAspectDependencyAttributeParser GetAspectDependencyAttributeParser( ITypeSignature selectorType )
        {
            IFactory<IAspectDependencyAttributeParser> factory;
            if ( !this.aspectDependencyFactoryCache.TryGetValue( selectorType, out factory ) )
            {
                foreach ( AspectWeaverPlugIn plugIn in this.plugins.Values )
                {
                    factory = plugIn.GetAspectDependencyAttributeParserFactory( selectorType );

                    if ( factory != null ) break;
                }

                this.aspectDependencyFactoryCache.Add( selectorType, factory );
            }

            if (factory == null) return null;
            return factory.Create();
        }

        /// <summary>
        /// Returns a new aspect weaver per call from the cached factory, or null when no plug-in
        /// recognizes the aspect type.
        /// </summary>
        public AspectWeaver GetAspectWeaver( ITypeSignature aspectType )
        {
            IFactory<AspectWeaver> factory;
            if (!this.aspectWeaverFactoryCache.TryGetValue(aspectType, out factory))
            {
                foreach (AspectWeaverPlugIn plugIn in this.plugins.Values)
                {
                    factory = plugIn.GetAspectWeaverFactory(aspectType);

                    if (factory != null) break;
                }

                this.aspectWeaverFactoryCache.Add(aspectType, factory);
            }

            if ( factory != null )
            {
                return factory.Create();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Each analyzer is created new and initialized with the project's module before it is
        /// returned. No analyzer instance is cached, only the factory.
        /// </summary>
        public IAdviceAnalyzer GetHandlerAnalyzer(ITypeSignature selectorType)
        {
            IFactory<IAdviceAnalyzer> factory;
            if (!this.handlerAnalyzerFactoryCache.TryGetValue(selectorType, out factory))
            {
                foreach (AspectWeaverPlugIn plugIn in this.plugins.Values)
                {
                    factory = plugIn.GetAdviceAnalyzerFactory(selectorType);
                    
                    if (factory != null) break;
                }

                this.handlerAnalyzerFactoryCache.Add(selectorType, factory);
            }

            if (factory == null) return null;

            IAdviceAnalyzer handlerAnalyzer = factory.Create();
            handlerAnalyzer.Initialize( this.module );
            return handlerAnalyzer;
        }
        /// <summary>
        /// The project's module, captured when the manager is built. GetHandlerAnalyzer uses it to
        /// initialize every analyzer it creates.
        /// </summary>
        private readonly ModuleDeclaration module;
    }
}
