using System;
using System.Collections.Generic;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Tasks.CountLinesOfCode;
using PostSharp.Sdk.Utilities;
using static PostSharp.Sdk.User.Metrics;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Weaves the aspects of one type (bound to the aspect type by an <see cref="AspectWeaverPlugIn"/>): one weaver per
    /// aspect type and kind of target, initialized by the <see cref="AspectWeaverTask"/>, creates the
    /// <see cref="AspectWeaverInstance"/> of each aspect applied to an element.
    /// </summary>
    public abstract class AspectWeaver
    {
        private readonly Set<string> waivedEffects = new Set<string>();
        private readonly Dictionary<IFactory<AdviceWeaver>, AdviceWeaver> adviceWeavers = new Dictionary<IFactory<AdviceWeaver>, AdviceWeaver>();

        protected AspectWeaver( AspectConfigurationAttribute defaultConfiguration, ReflectionObjectBuilder reflectionObjectBuilder, MulticastTargets validTargets )
        {
            this.DefaultConfiguration = defaultConfiguration;
            this.ReflectionObjectBuilder = reflectionObjectBuilder;
            this.ValidTargets = validTargets;
            this.RequiresRuntimeInstance = true;
            this.RequiresRuntimeReflectionObject = true;
            this.Dependencies = new AspectDependencyCollection();
            this.TypeLevelDependencies = new AspectDependencyCollection();
        }

        /// <summary>
        /// The configuration that applies where neither the aspect nor its instance gives one.
        /// </summary>
        public AspectConfigurationAttribute DefaultConfiguration { get; }

        /// <summary>
        /// Builds the runtime reflection object of the target (a <c>MethodBase</c>, a <c>Type</c>, a <c>LocationInfo</c>…).
        /// </summary>
        public ReflectionObjectBuilder ReflectionObjectBuilder { get; }

        /// <summary>
        /// The kinds of element to which the aspect applies.
        /// </summary>
        public MulticastTargets ValidTargets { get; }

        public AspectWeaverTask AspectWeaverTask { get; private set; }

        public AspectInfrastructureTask AspectInfrastructureTask { get; private set; }

        public ModuleDeclaration Module { get; private set; }

        public ICompilerAdapterService CompilerAdapterService { get; private set; }

        /// <summary>
        /// The aspect type.
        /// </summary>
        public TypeDefDeclaration AspectType { get; private set; }

        /// <summary>
        /// The kind of element on which the aspects of this weaver stand.
        /// </summary>
        public TokenType TargetKind { get; private set; }

        /// <summary>
        /// Whether the aspect has an instance at run time (a field of the implementation type).
        /// </summary>
        public bool RequiresRuntimeInstance { get; protected set; }

        /// <summary>
        /// Whether the advices receive the runtime reflection object of the target.
        /// </summary>
        public bool RequiresRuntimeReflectionObject { get; protected set; }

        /// <summary>
        /// Whether an aspect of this kind may stand on aspects (an aspect type as target).
        /// </summary>
        public bool CanTargetAspects { get; protected set; }

        /// <summary>
        /// <b>false</b> when the weaver could not be initialized: its aspects are skipped.
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// Whether the use of features is not recorded (usage metrics off).
        /// </summary>
        public bool ImplementationMetricsDisabled => !CompilerUsage.Enabled;

        /// <summary>
        /// The dependencies declared on the aspect type (custom attributes of aspect dependencies).
        /// </summary>
        public AspectDependencyCollection Dependencies { get; }

        /// <summary>
        /// The dependencies declared on the aspect type for the target type of the aspect.
        /// </summary>
        public AspectDependencyCollection TypeLevelDependencies { get; }

        /// <summary>
        /// The weavers of the advices that the aspect type and its ancestors declare (custom attributes derived from
        /// <see cref="Advice"/> on the type and its members), one per kind of advice.
        /// </summary>
        public ICollection<AdviceWeaver> AdviceWeavers => this.adviceWeavers.Values;

        /// <summary>
        /// The lines of code that an aspect of this weaver saves at each target besides its advices.
        /// </summary>
        protected internal int LinesOfCodeAvoidedImplicitBase { get; set; }

        internal void Initialize( AspectWeaverTask task, TypeDefDeclaration aspectType, TokenType targetKind )
        {
            this.AspectWeaverTask = task;
            this.AspectInfrastructureTask = task.AspectInfrastructureTask;
            this.Module = task.Project.Module;
            this.CompilerAdapterService = task.Project.GetService<ICompilerAdapterService>( false );
            this.AspectType = aspectType;
            this.TargetKind = targetKind;

            task.LoadAspectDependencies( aspectType, this.Dependencies, this.TypeLevelDependencies );
            task.LoadWaivedEffects( aspectType, this.waivedEffects );

            this.Initialize();
            this.InitializeAdvices();

            this.IsValid = true;
        }

        /// <summary>
        /// Gives the advices of the aspect type and its ancestors to their advice weavers (LA0047 where no plug-in weaves
        /// an advice); the aspect needs a runtime instance or reflection object where one of its advice weavers does.
        /// </summary>
        private void InitializeAdvices()
        {
            ITypeSignature adviceType = this.Module.FindType( typeof(Advice) );
            TypeDefDeclaration typeDef = this.AspectType;
            GenericMap genericContext = typeDef.GetGenericContext();

            while ( typeDef is { Module.IsMscorlib: false } )
            {
                List<MetadataDeclaration> declarations = new List<MetadataDeclaration> { typeDef };
                declarations.AddRange( typeDef.Fields );
                declarations.AddRange( typeDef.Methods );
                declarations.AddRange( typeDef.Properties );
                declarations.AddRange( typeDef.Events );

                foreach ( MetadataDeclaration declaration in declarations )
                {
                    foreach ( CustomAttributeDeclaration customAttribute in declaration.CustomAttributes )
                    {
                        IType attributeType = customAttribute.Constructor.DeclaringType;
                        if ( !attributeType.IsAssignableTo( adviceType.TranslateType( attributeType.Module ) ) )
                        {
                            continue;
                        }

                        IFactory<AdviceWeaver> factory = this.AspectWeaverTask.PlugInManager.GetAdviceWeaverFactory( attributeType );
                        if ( factory == null )
                        {
                            AspectWeaverMessageSource.Instance.Write( declaration, SeverityType.Error, "LA0047", attributeType );
                            continue;
                        }

                        this.AddAdvice( this.adviceWeavers, factory, new AdviceInfo( customAttribute, genericContext ) );
                    }
                }

                // The advices of the base type are seen through the generic arguments that the derived type gives it.
                GenericTypeInstanceTypeSignature genericBaseType = typeDef.BaseType?.GetNakedType( TypeNakingOptions.None ) as GenericTypeInstanceTypeSignature;
                genericContext = genericBaseType?.GetGenericContext( GenericContextOptions.None ) ?? GenericMap.Empty;
                typeDef = typeDef.BaseTypeDef;
            }

            foreach ( AdviceWeaver adviceWeaver in this.adviceWeavers.Values )
            {
                adviceWeaver.EndAddAdvices();
                this.RequiresRuntimeInstance |= adviceWeaver.RequiresRuntimeInstance;
                this.RequiresRuntimeReflectionObject |= adviceWeaver.RequiresRuntimeReflectionObject;
            }
        }

        /// <summary>
        /// Gives an advice to the weaver that <paramref name="factory"/> makes, made once per factory in
        /// <paramref name="adviceWeavers"/>; the advice is added where the weaver validates it.
        /// </summary>
        internal void AddAdvice( Dictionary<IFactory<AdviceWeaver>, AdviceWeaver> adviceWeavers, IFactory<AdviceWeaver> factory, AdviceInfo adviceInfo )
        {
            if ( !adviceWeavers.TryGetValue( factory, out AdviceWeaver adviceWeaver ) )
            {
                adviceWeaver = factory.Create();
                adviceWeaver.Initialize( this );
                adviceWeavers.Add( factory, adviceWeaver );
            }

            adviceInfo.Initialize( this, adviceWeaver.DefaultLinesOfCodeAvoided );

            if ( adviceWeaver.ValidateAdvice( adviceInfo ) )
            {
                adviceWeaver.AddAdvice( adviceInfo );
            }
        }

        /// <summary>
        /// Initializes the weaver once its task and aspect type are known (advices, transformations).
        /// </summary>
        protected virtual void Initialize()
        {
        }

        /// <summary>
        /// Removes from the transformation the effects that the aspect type waives (<c>[WaiveAspectEffect]</c>; <c>*</c>
        /// waives all).
        /// </summary>
        protected void ApplyWaivedEffects( AspectWeaverTransformation transformation )
        {
            if ( this.waivedEffects.Contains( "*" ) )
            {
                transformation.Effects.Clear();
                return;
            }

            foreach ( string effect in this.waivedEffects )
            {
                transformation.Effects.Remove( effect );
            }
        }

        public string GetAspectDisplayName() => this.AspectType.Name;

        /// <summary>
        /// Whether an aspect instance may be woven: its target is of a kind this weaver weaves.
        /// </summary>
        public virtual bool ValidateAspectInstance( AspectInstanceInfo aspectInstanceInfo ) => true;

        public AspectWeaverInstance GetInstance( AspectInstanceInfo aspectInstanceInfo ) => this.CreateAspectWeaverInstance( aspectInstanceInfo );

        protected abstract AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo );

        /// <summary>
        /// The method of the aspect interface that initializes an aspect at run time (<c>RuntimeInitialize</c>), or
        /// <b>null</b>.
        /// </summary>
        internal virtual MethodDefDeclaration GetRuntimeInitializeMethod() => null;

        /// <summary>
        /// Registers the initialization of an instance-scoped aspect in the constructors of its target type: the
        /// prototype in its field at the start of each constructor (until the instance is made), its instance made, then
        /// (second stage) initialized.
        /// </summary>
        internal void PopulateTypeInitializationManager( AspectWeaverInstance aspectWeaverInstance )
        {
            this.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(
                (TypeDefDeclaration) aspectWeaverInstance.TargetElement.ParentType,
                new AspectInitializationClient( aspectWeaverInstance ),
                TypeInitializationClientScopes.Instance | TypeInitializationClientScopes.InstanceStage2 | TypeInitializationClientScopes.BeforeInstanceConstructor );
        }

        /// <summary>
        /// Whether the weaver's transformations give the lines of code saved at each join point themselves (in their
        /// weaving-symbol attributes), so that its advices add no implicit count.
        /// </summary>
        protected virtual bool HasLinesOfCodeAvoided() => false;

        /// <summary>
        /// The lines of code that an advice saves each time it is applied.
        /// </summary>
        public int GetImplicitLinesOfCodeAvoidedByAdvice( IMethod adviceMethod )
        {
            if ( this.HasLinesOfCodeAvoided() )
                return 0;

            MethodDefDeclaration methodDef = adviceMethod.GetMethodDefinition( BindingOptions.DontThrowException );
            CountLinesOfCodeTask countTask = this.AspectWeaverTask.Project.GetTask<CountLinesOfCodeTask>( false );

            return methodDef == null || countTask == null ? 0 : countTask.GetImplicitSavings( methodDef );
        }

        /// <summary>
        /// Runs code of the aspect (user code) at build time; an exception is given the location as context.
        /// </summary>
        public void ExecuteUserCode( object location, Action action )
        {
            this.ExecuteUserCode<object>( location, () =>
            {
                action();
                return null;
            } );
        }

        public T ExecuteUserCode<T>( object location, Func<T> func )
        {
            try
            {
                return func();
            }
            catch
            {
                ExceptionContext.Push( "Executing the code of aspect {{{0}}} at {{{1}}}.", this.AspectType, location is MessageLocation messageLocation ? messageLocation : MessageLocation.Of( location ) );
                throw;
            }
        }

        public override string ToString() => this.GetType().Name + " for " + this.AspectType;
    }
}
