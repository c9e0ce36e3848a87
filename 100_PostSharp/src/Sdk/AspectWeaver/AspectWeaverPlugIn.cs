/*
 * Base for plug-ins that declare which implementation handles a given public aspect, advice,
 * pointcut, dependency attribute, analysis attribute, parameter attribute or debugger attribute
 * type. Subclasses call the Bind methods, each of which resolves the public type in the current
 * module and stores a factory in a dictionary kept for that kind. Callers later ask for a factory
 * by type and receive the first registered key that type is assignable to. Factory objects are
 * reused per implementation type through a shared singleton table, and Priority carries the value
 * the subclass passes in.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.AspectWeaver
{
    public abstract class AspectWeaverPlugIn : Task, IService
    {
        protected AspectWeaverPlugIn( int priority )
        {
            this.Priority = priority;
        }

        public int Priority { get; private set; }

        /// <summary>
        /// Named priority values that subclasses can pass to the constructor.
        /// </summary>
        protected static class StandardPriorities
        {
            public const int User = 0;
            public const int System = 100;
            public const int SystemFallback1 = 200;
            public const int SystemFallback2 = 201;
        }


        /// <summary>
        /// Holds one factory object per concrete implementation type, shared across all the kind
        /// dictionaries. An implementation bound both through BindDebuggerAttributeEnhancer and
        /// through BindDebuggerAspectEnhancer reuses a single Factory instance.
        /// </summary>
        private readonly Dictionary<Type, object> singletons = new Dictionary<Type, object>();

        /// <summary>
        /// Registers a factory for TConcreteImpl under TPublic's signature in the given kind
        /// dictionary. The constraints require TConcreteImpl to have a parameterless constructor
        /// and to convert to TBaseImpl.
        /// </summary>
        private void AddFactory<TPublic, TBaseImpl, TConcreteImpl>(
            Dictionary<ITypeSignature, IFactory<TBaseImpl>> factories)
            where TConcreteImpl : TBaseImpl, new()
        {
            object singleton;
            if (!this.singletons.TryGetValue(typeof(TConcreteImpl), out singleton))
            {
                singleton = new Factory<TBaseImpl, TConcreteImpl>();
                this.singletons.Add(typeof(TConcreteImpl), singleton);
            }

            // If the module cannot resolve the public type, nothing is registered, so bindings for
            // types the module does not reference are skipped.
            ITypeSignature publicTypeSignature = this.Project.Module.FindType(typeof(TPublic), BindingOptions.DontThrowException);

            // Dictionary.Add throws if an equal signature is already registered in this kind.
            if (publicTypeSignature != null)
                factories.Add(publicTypeSignature, (IFactory<TBaseImpl>)singleton);
        }


        private readonly Dictionary<ITypeSignature, IFactory<AspectWeaver>> aspectWeaverFactories =
            new Dictionary<ITypeSignature, IFactory<AspectWeaver>>();

        /// <summary>
        /// Declares that a given <see cref="AspectWeaver"/> weaves an <see cref="IAspect"/> of a given type.
        /// </summary>
        /// <typeparam name="TAspect">Aspect type.</typeparam>
        /// <typeparam name="TImpl">Type of the <see cref="AspectWeaver"/>.</typeparam>
        protected void BindAspectWeaver<TAspect, TImpl>()
            where TImpl : AspectWeaver, new()
            where TAspect : IAspect
        {
            this.AddFactory<TAspect, AspectWeaver, TImpl>(this.aspectWeaverFactories);
        }

        private readonly Dictionary<ITypeSignature, IFactory<AdviceWeaver>> adviceWeaverFactories =
            new Dictionary<ITypeSignature, IFactory<AdviceWeaver>>();


        /// <summary>
        /// Declares that a given <see cref="AdviceWeaver"/> weaves an <see cref="Advice"/> of a 
        /// given type.
        /// </summary>
        /// <typeparam name="TAttribute">Aspect type.</typeparam>
        /// <typeparam name="TImpl">Type of the <see cref="AdviceWeaver"/>.</typeparam>
        protected void BindAdviceWeaver<TAttribute, TImpl>()
            where TImpl : AdviceWeaver, new()
            where TAttribute : Advice
        {
            this.AddFactory<TAttribute, AdviceWeaver, TImpl>(this.adviceWeaverFactories);
        }

        /// <summary>
        /// Kept apart from adviceWeaverFactories. GetAdviceWeaverFactory consults it only when no
        /// static advice binding matches.
        /// </summary>
        private readonly Dictionary<ITypeSignature, IFactory<AdviceWeaver>> dynamicAdviceWeaverFactories =
            new Dictionary<ITypeSignature, IFactory<AdviceWeaver>>();

        /// <summary>
        /// Declares that a given <see cref="AdviceWeaver"/> weaves an <see cref="Advice"/> of a 
        /// given type.
        /// </summary>
        /// <typeparam name="TAdvice"><see cref="AdviceInstance"/> type.</typeparam>
        /// <typeparam name="TImpl">Type of the <see cref="AdviceWeaver"/>.</typeparam>
        protected void BindDynamicAdviceWeaver<TAdvice, TImpl>()
            where TImpl : AdviceWeaver, new()
            where TAdvice : AdviceInstance
        {
            this.AddFactory<TAdvice, AdviceWeaver, TImpl>(this.dynamicAdviceWeaverFactories);
        }

        private readonly Dictionary<ITypeSignature, IFactory<IPointcutEngine>> selectionEngineFactories =
            new Dictionary<ITypeSignature, IFactory<IPointcutEngine>>();


        /// <summary>
        /// Declares that a given <see cref="IPointcutEngine"/> evaluates a <see cref="Pointcut"/> of a 
        /// given type.
        /// </summary>
        /// <typeparam name="TAttribute">Pointcut type.</typeparam>
        /// <typeparam name="TImpl">Type of the <see cref="IPointcutEngine"/>.</typeparam>
        protected void BindPointcutEngine<TAttribute, TImpl>()
            where TImpl : IPointcutEngine, new()
            where TAttribute : Pointcut
        {
            this.AddFactory<TAttribute, IPointcutEngine, TImpl>(this.selectionEngineFactories);
        }

        private readonly Dictionary<ITypeSignature, IFactory<IAspectDependencyAttributeParser>> aspectDependencyFactories =
            new Dictionary<ITypeSignature, IFactory<IAspectDependencyAttributeParser>>();

        /// <summary>
        /// Declares that a given <see cref="AspectDependencyAttributeParser"/> is able to parse
        /// a <see cref="AspectDependencyAttribute"/> of a given type.
        /// </summary>
        /// <typeparam name="TAttribute">Aspect dependency attribute type.</typeparam>
        /// <typeparam name="TImpl">Type of the <see cref="AspectDependencyAttributeParser"/>.</typeparam>
        protected void BindAspectDependencyAttributeParser<TAttribute, TImpl>()
            where TImpl : IAspectDependencyAttributeParser, new()
            where TAttribute : AspectDependencyAttribute
        {
            this.AddFactory<TAttribute, IAspectDependencyAttributeParser, TImpl>(this.aspectDependencyFactories);
        }


        private readonly Dictionary<ITypeSignature, IFactory<IAdviceAnalyzer>> handlerAnalyzerFactories =
            new Dictionary<ITypeSignature, IFactory<IAdviceAnalyzer>>();

        /// <summary>
        /// Declares that a given weaver is able to parse a pattern specified by an attribute 
        /// of a given type.
        /// </summary>
        /// <typeparam name="TAttribute">Advice analysis attribute.</typeparam>
        /// <typeparam name="TImpl">Type of the <see cref="IAdviceAnalyzer"/>.</typeparam>
        protected void BindAdviceAnalyzerFactory<TAttribute, TImpl>()
            where TAttribute : RequiresAdviceAnalysisAttribute
            where TImpl : IAdviceAnalyzer, new()
        {
            this.AddFactory<TAttribute, IAdviceAnalyzer, TImpl>(this.handlerAnalyzerFactories);
        }


        private readonly Dictionary<ITypeSignature, IFactory<AdviceParameterBindingFactory>> adviceParameterBindingFactories =
                                                        new Dictionary<ITypeSignature, IFactory<AdviceParameterBindingFactory>>();



        /// <summary>
        /// Declares that a given <see cref="AdviceParameterBindingFactory"/> weaves an <see cref="AdviceParameterAttribute"/> of a 
        /// given type.
        /// </summary>
        /// <typeparam name="TAttribute">Advice parameter attribute type.</typeparam>
        /// <typeparam name="TImpl">Type of the <see cref="AdviceParameterBindingFactory"/>.</typeparam>
        protected void BindAdviceParameterBinding<TAttribute, TImpl>()
            where TImpl : AdviceParameterBindingFactory, new()
            where TAttribute : AdviceParameterAttribute
        {
            this.AddFactory<TAttribute, AdviceParameterBindingFactory, TImpl>(this.adviceParameterBindingFactories);
        }

        protected void BindDebuggerAttributeEnhancer<TAttribute, TImpl>()
            where TImpl : IDebuggerAspectEnhancer, new()
            where TAttribute : Attribute
        {
            this.AddFactory<TAttribute, IDebuggerAspectEnhancer, TImpl>(this.debuggerAspectEnhancerFactories);
        }


        /// <summary>
        /// Shared by BindDebuggerAttributeEnhancer and BindDebuggerAspectEnhancer, so one lookup in
        /// GetDebuggerAspectEnhancer covers both attribute types and aspect types.
        /// </summary>
        private readonly Dictionary<ITypeSignature, IFactory<IDebuggerAspectEnhancer>> debuggerAspectEnhancerFactories =
           new Dictionary<ITypeSignature, IFactory<IDebuggerAspectEnhancer>>();


        protected void BindDebuggerAspectEnhancer<TAspect, TImpl>()
            where TImpl : IDebuggerAspectEnhancer, new()
            where TAspect: IAspect
        {
            this.AddFactory<TAspect, IDebuggerAspectEnhancer, TImpl>(this.debuggerAspectEnhancerFactories);
        }


        /// <summary>
        /// Translates the requested type into the current module and returns the first entry whose
        /// key it is assignable to, so a subtype of a bound type gets the base type's factory. When
        /// several keys match, the dictionary's enumeration order decides. When none match, the
        /// result is null.
        /// </summary>
        private IFactory<TBaseImpl> GetFactory<TBaseImpl>(Dictionary<ITypeSignature, IFactory<TBaseImpl>> factories, ITypeSignature typeSignature)
        {
            ITypeSignature aspectWeaverType = typeSignature.TranslateType(this.Project.Module);

            foreach ( KeyValuePair<ITypeSignature, IFactory<TBaseImpl>> pair in factories )
            {
                if ( aspectWeaverType.IsAssignableTo(pair.Key) )
                    return pair.Value;
            }

            return null;
        }


        /// <summary>
        /// Each getter below searches one kind dictionary through GetFactory. A null result means
        /// no binding in this plug-in covers the type.
        /// </summary>
        internal IFactory<AspectWeaver> GetAspectWeaverFactory(ITypeSignature aspectType)
        {
            return this.GetFactory(this.aspectWeaverFactories, aspectType);
        }

        internal IFactory<AdviceWeaver> GetAdviceWeaverFactory(ITypeSignature attributeType)
        {
            // Static advice weaver bindings take precedence, and dynamic ones are tried only when
            // no static binding matches.
            return this.GetFactory(this.adviceWeaverFactories, attributeType)
                ?? this.GetFactory(this.dynamicAdviceWeaverFactories, attributeType);
        }

        internal IFactory<IPointcutEngine> GetPointcutEngineFactory(ITypeSignature selectorType)
        {
            return this.GetFactory(this.selectionEngineFactories, selectorType);
        }


        internal IFactory<IAspectDependencyAttributeParser> GetAspectDependencyAttributeParserFactory(
            ITypeSignature aspectDependencyAttributeType)
        {
            return this.GetFactory(this.aspectDependencyFactories, aspectDependencyAttributeType);
        }

        internal IFactory<IAdviceAnalyzer> GetAdviceAnalyzerFactory(ITypeSignature handlerAttributeType)
        {
            return this.GetFactory(this.handlerAnalyzerFactories, handlerAttributeType);
        }

        internal IFactory<AdviceParameterBindingFactory> GetAdviceParameterBindingFactory(ITypeSignature handlerAttributeType)
        {
            return this.GetFactory(this.adviceParameterBindingFactories, handlerAttributeType);
        }

        internal IFactory<IDebuggerAspectEnhancer> GetDebuggerAspectEnhancer(ITypeSignature selectorType)
        {
            return this.GetFactory(this.debuggerAspectEnhancerFactories, selectorType);
        }


    }
}
