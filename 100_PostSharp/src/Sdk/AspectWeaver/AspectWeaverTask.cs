/*
 * Finds aspect instances on the module and turns them into initialized aspect weaver instances. It
 * also answers queries about which aspects sit on a declaration. Execute first reads
 * assembly-level dependency attributes, then collects aspects from custom attributes and from
 * IAspectProvider services into discoveredAspects. It then initializes them in rounds: children
 * that an initialized aspect provides go into stagedAspects and become the next round's input.
 * After the rounds it asks every instance for its transformations, raises
 * AspectDiscoveryCompleted, adds the InitializeCurrentAspects advice, updates metrics and checks
 * licensing. Initialize must run before Execute, because it resolves the attribute types and the
 * other tasks that Execute relies on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using static PostSharp.CoreBenchmark;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.AspectExpressions;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.AspectWeaver.Symbols;
using PostSharp.Sdk.AspectWeaver.Validation;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Serialization;
using static PostSharp.Sdk.User.Metrics;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Besides weaving, implements IAspectRepositoryService, so other components can ask which
    /// aspects apply to a declaration. This works even during discovery, because the queries look
    /// at the initialized, staged and discovered dictionaries together.
    /// </summary>
    [PublicAPI]
    public sealed class AspectWeaverTask : Task, IAspectRepositoryService, IService
    {
        /// <summary>
        /// Highest round number allowed in the discovery loop. Rounds 0 through 64 may run, so 65
        /// rounds in all. If aspects are still pending when round reaches 65, a provider cycle is
        /// reported.
        /// </summary>
        private const int provideAspectsCycleHeuristicDepth = 64;

        /// <summary>
        /// Increases once per weaver instance that reaches Initialize. The value becomes that
        /// instance's Index, which EmitAspectInitialization uses to build field names such as "a3"
        /// and "aspect3".
        /// </summary>
        private int aspectInstanceIndex;
        /// <summary>
        /// Holds implementation details for aspects whose target type is not defined in the module
        /// being woven, or for which no target type can be found.
        /// </summary>
        private AspectTargetTypeInfo globalImplementationDetailsType;

        /// <summary>
        /// One AspectTargetTypeInfo per target type defined in this module. It is created the first
        /// time an aspect on that type is initialized, then reused.
        /// </summary>
        private readonly Dictionary<TypeDefDeclaration, AspectTargetTypeInfo> aspectTargetTypes = new();
        /// <summary>
        /// Weavers are cached by aspect type and target token type. The same aspect type on a
        /// method and on a field therefore gets two separate weavers, each initialized once.
        /// </summary>
        private readonly Dictionary<Tuple<TypeDefDeclaration, TokenType>, AspectWeaver> aspectWeavers = new();
        /// <summary>
        /// Dependencies declared on the assembly manifest, keyed by the type they target.
        /// ProcessAspectDependencies fills this, and LoadAspectDependencies merges the entries for
        /// a type after that type's own attributes.
        /// </summary>
        private readonly MultiDictionary<TypeDefDeclaration, AspectDependencyAttributeInfo> assemblyLevelDependencies
            = new();

        /// <summary>
        /// Gets the task that owns this instance of <see cref="AspectWeaverTask"/>.
        /// </summary>
        public AspectInfrastructureTask AspectInfrastructureTask { get; private set; }

        /// <summary>
        /// Set at the start of Execute. DiscoverAspectDependencies and InitializeAspectInstance
        /// read it, so they only work once Execute has begun.
        /// </summary>
        internal PlugInManager PlugInManager { get; private set; }

        private IAnnotationRepositoryService annotationRepository;
        private ICompilerAdapterService compilerAdapterService;
        /// <summary>
        /// Resolved in Initialize. LoadWaivedEffects compares each attribute's translated type
        /// against it by assignability.
        /// </summary>
        private ITypeSignature waiveAspectEffectAttribute;
        private IType dependencyType;
        /// <summary>
        /// Weaver instances that passed every validation step, keyed by target declaration. This is
        /// the result that later tasks and repository queries read.
        /// </summary>
        private StructuredDeclarationDictionary<AspectWeaverInstance> aspects;

        /// <summary>
        /// Records aspect types already scanned by LoadPlugIns. Shared base types or interfaces are
        /// therefore scanned only once.
        /// </summary>
        private HashSet<TypeDefDeclaration> aspectTypesAnalyzedForPlugIns = new();
        private AutoDetectTask autoDetectTask;
        internal TypeCounter TypeCounter;
        /// <summary>
        /// Counter behind the generated implementation type names. It is incremented before use, so
        /// the first name is built from 1.
        /// </summary>
        private int nextAspectImplementationTypeId;

        internal AspectTargetTypeInfo GlobalImplementationDetailsType => this.globalImplementationDetailsType;

        internal StructuredDeclarationDictionary<AspectWeaverInstance> Aspects => this.aspects;

        /// <summary>
        /// Resolves the attribute and aspect types in the project module and gets the required
        /// auto-detect task. It also creates the empty aspects dictionary, which Execute and the
        /// repository methods rely on.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            ModuleDeclaration module = this.Project.Module;

            this.TypeCounter = new TypeCounter( this.Project );
            // Resolved in the project module. DiscoverAspectDependencies translates it into each
            // target element's module before comparing.
            this.dependencyType = (IType) module.FindType( typeof(AspectDependencyAttribute) );
            this.waiveAspectEffectAttribute = module.FindType( typeof(WaiveAspectEffectAttribute) );

            this.autoDetectTask = this.Project.GetTask<AutoDetectTask>( true );
            // LoadPlugIns uses this type definition to pick out the RequirePostSharp attributes on
            // aspect types.
            this.requirePostSharpAttributeType = module.FindType( typeof(RequirePostSharpAttribute) )
                .GetTypeDefinition();

            this.aspects = new StructuredDeclarationDictionary<AspectWeaverInstance>( module );
        }

        /// <summary>
        /// Children produced by the round in progress. It is non-null only while a round runs,
        /// which lets repository queries made from user code during that round see them.
        /// </summary>
        private StructuredDeclarationDictionary<AspectInstanceInfo> stagedAspects;
        /// <summary>
        /// Created by ProcessCustomAttributes and extended by ProcessAspectProviders. Each round
        /// replaces it with that round's staged children, and it is set to null once discovery
        /// ends.
        /// </summary>
        private StructuredDeclarationDictionary<AspectInstanceInfo> discoveredAspects;
        private EventHandler aspectDiscoveryCompleted;
        /// <summary>
        /// May be null. Every symbol record (SymAspectUsage, SymAspectInstance) is created only
        /// when it is not null.
        /// </summary>
        private SymAspectModule symAspectModule;

        /// <summary>
        /// Discovers <see cref="AspectDependencyAttribute"/> and call a callback.
        /// </summary>
        private void DiscoverAspectDependencies( MetadataDeclaration targetElement,
                                                 Action<AspectDependencyAttributeInfo> action )
        {
            // The dependency attribute type is translated into the target's module, so the
            // assignability test compares types from the same module.
            ITypeSignature systemAspectDependencyType =
                this.dependencyType.TranslateType( targetElement.Module );

            foreach ( CustomAttributeDeclaration customAttribute in targetElement.CustomAttributes )
            {
                ITypeSignature dependencyType = customAttribute.Constructor.DeclaringType;
                if ( !dependencyType.IsAssignableTo( systemAspectDependencyType ) )
                {
                    continue;
                }

                // Attributes that derive from the dependency attribute type but have no registered
                // parser produce error LA0065 and add nothing.
                IAspectDependencyAttributeParser parser = this.PlugInManager.GetAspectDependencyAttributeParser( dependencyType );

                if ( parser == null )
                {
                    AspectWeaverMessageSource.Instance.Write(
                        targetElement,
                        SeverityType.Error,
                        "LA0065",
                        dependencyType,
                        targetElement );
                }
                else
                {
                    // A parser may return null. Such an attribute is skipped without a message.
                    AspectDependencyAttributeInfo info = parser.Parse( customAttribute, this.Project.Module );
                    if ( info != null )
                    {
                        action( info );
                    }
                }
            }

            // For types, the walk continues up the base type chain until it reaches an mscorlib
            // type or no base, so dependencies are inherited. For C : B : A, the order is C's
            // attributes, then B's, then A's.
            if ( targetElement is TypeDefDeclaration targetType )
            {
                TypeDefDeclaration baseTypeDef = targetType.BaseTypeDef;
                if ( baseTypeDef is { Module.IsMscorlib: false } )
                {
                    this.DiscoverAspectDependencies( baseTypeDef, action );
                }
            }
        }

        /// <summary>
        /// Splits the dependencies found on a declaration and its base types into default-level and
        /// type-level collections. Assembly-level entries registered for the type come last.
        /// </summary>
        internal void LoadAspectDependencies(
            MetadataDeclaration targetElement,
            AspectDependencyCollection defaultLevelDependencies,
            AspectDependencyCollection typeLevelDependencies )
        {
            // Only the Default and Type targets are handled. Any other Target value is ignored by
            // this switch.
            Action<AspectDependencyAttributeInfo> action = aspectDependencyAttributeInfo =>
            {
                switch ( aspectDependencyAttributeInfo.Target )
                {
                    case AspectDependencyTarget.Default:
                        defaultLevelDependencies.Add( aspectDependencyAttributeInfo.AspectDependency );
                        break;

                    case AspectDependencyTarget.Type:

                        // For delegate advices, AddAspectDependency(depdendency) ends up here but we don't 
                        // have the typeLevelDependencies.
                        if ( typeLevelDependencies == null )
                        {
                            AspectWeaverMessageSource.Instance.Write(
                                targetElement,
                                SeverityType.Error,
                                "LA0067",
                                "type", // This representation is inconsistent with reflection, but we never get here for reflection.
                                targetElement );
                            // This return leaves the lambda for this one dependency only. The
                            // remaining dependencies are still processed.
                            return;
                        }

                        typeLevelDependencies.Add( aspectDependencyAttributeInfo.AspectDependency );
                        break;
                }
            };

            this.DiscoverAspectDependencies( targetElement, action );

            if ( targetElement is TypeDefDeclaration targetType )
            {
                // Assembly-level dependencies are added only when the target is a type, and only
                // after all attribute-declared ones.
                foreach ( AspectDependencyAttributeInfo info in this.assemblyLevelDependencies[targetType] )
                {
                    action( info );
                }
            }
        }

        /// <summary>
        /// Asks an initialized weaver instance for its child aspects and sends them to the shared
        /// population routine with the aspect type as the error location.
        /// </summary>
        private void PopulateAspectInstances( AspectWeaverInstance aspectWeaverInstance,
                                              StructuredDeclarationDictionary<AspectInstanceInfo> newAspects )
        {
            // The returned sequence may run user code while it is enumerated. That is why
            // enumeration happens inside the other overload, under a message location.
            IEnumerable<AspectInstance> aspectInstances = aspectWeaverInstance.ProvideAspects();

            // Aspect types whose name starts with "PostSharp." (ignoring case) get a null
            // location. The other overload then calls MoveNext directly instead of wrapping it as
            // user code.
            MessageLocation messageLocation =
                aspectWeaverInstance.AspectWeaver.AspectType.Name.StartsWith( "PostSharp.",
                                                                              StringComparison.OrdinalIgnoreCase )
                    ? null
                    : MessageLocation.Of( aspectWeaverInstance.AspectWeaver.AspectType );

            this.PopulateAspectInstances( messageLocation,
                                          aspectInstances,
                                          aspectWeaverInstance.AspectWeaver.AspectType,
                                          aspectWeaverInstance.SymAspectInstance,
                                          newAspects );
        }

        /// <summary>
        /// Turns each AspectInstance into an AspectInstanceInfo on its mapped declaration and adds
        /// it to newAspects. Items that cannot be mapped or constructed are reported and skipped,
        /// and the loop continues with the next item.
        /// </summary>
        private void PopulateAspectInstances( MessageLocation messageLocation,
                                              IEnumerable<AspectInstance> aspectInstances,
                                              TypeDefDeclaration aspectProviderType,
                                              SymAspectInstance symAspectInstance,
                                              StructuredDeclarationDictionary<AspectInstanceInfo> newAspects )
        {
            ModuleDeclaration module = this.Project.Module;

            // A null sequence adds nothing.
            if ( aspectInstances == null )
            {
                return;
            }

            using ( IEnumerator<AspectInstance> aspectInstanceEnumerator = aspectInstances.GetEnumerator() )
            {
                // With a location, each MoveNext runs through ExecuteUserCode. With a null
                // location, the null-conditional gives null and the ?? falls back to calling
                // MoveNext directly.
                while ( messageLocation?.ExecuteUserCode( aspectInstanceEnumerator.MoveNext )
                        ?? aspectInstanceEnumerator.MoveNext() )
                {
                    AspectInstance aspectSpecification = aspectInstanceEnumerator.Current;

                    // When the reflection target cannot be mapped to a declaration in the module,
                    // the token type picks which error is written. No child is added for that
                    // item.
                    if ( !module.FindDeclaration( aspectSpecification.TargetElement,
                                                  out MetadataDeclaration targetElement,
                                                  out TokenType tokenType ) )
                    {
                        switch ( tokenType )
                        {
                            case TokenType.Property:
                                AspectWeaverMessageSource.Instance.Write(
                                    aspectProviderType,
                                    SeverityType.Error,
                                    "LA0031",
                                    ((PropertyInfo)aspectSpecification.TargetElement).DeclaringType.FullName,
                                    aspectSpecification.AspectTypeName );

                                break;

                            case TokenType.Event:
                                AspectWeaverMessageSource.Instance.Write(
                                    aspectProviderType,
                                    SeverityType.Error,
                                    "LA0031",
                                    ((EventInfo)aspectSpecification.TargetElement).DeclaringType.FullName,
                                    aspectSpecification.AspectTypeName );

                                break;

                            case TokenType.ParamDef:
                                AspectWeaverMessageSource.Instance.Write(
                                    aspectProviderType,
                                    SeverityType.Error,
                                    "LA0032",
                                    aspectSpecification.AspectTypeName,
                                    ((ParameterInfo)aspectSpecification.TargetElement).Member.DeclaringType.FullName,
                                    ((ParameterInfo)aspectSpecification.TargetElement).Member.Name );

                                break;

                            case TokenType.None:
                                AspectWeaverMessageSource.Instance.Write(
                                    aspectProviderType,
                                    SeverityType.Error,
                                    "LA0034",
                                    aspectSpecification.TargetElement.GetType(),
                                    aspectSpecification.AspectTypeName );

                                break;

                            default:
                                AspectWeaverMessageSource.Instance.Write(
                                    aspectProviderType,
                                    SeverityType.Error,
                                    "LA0033",
                                    aspectSpecification.AspectTypeName,
                                    aspectSpecification.TargetElement.GetType().Name,
                                    aspectSpecification.TargetElement );

                                break;
                        }

                        continue;
                    }

                    CoreTrace.AspectWeaver?.WriteLine(
                        "Adding child aspect {{{0}}} on declaration {{{1}}}.",
                        aspectSpecification.AspectTypeName,
                        targetElement );

                    IAspect aspect;
                    AnnotationValue aspectConstruction;

                    // A child comes either as a construction description or as a ready aspect
                    // object. In the first case the description is turned into an annotation value
                    // and a runtime object is built from it.
                    if ( aspectSpecification.AspectConstruction != null )
                    {
                        aspectConstruction = AnnotationValue.FromObjectConstruction(
                            aspectSpecification.AspectConstruction,
                            module );

                        // If the construction cannot be converted to an annotation value, error
                        // LA0117 is written and the item is skipped.
                        if ( aspectConstruction == null )
                        {
                            AspectWeaverMessageSource.Instance.Write(
                                aspectProviderType,
                                SeverityType.Error,
                                "LA0117",
                                aspectProviderType,
                                aspectSpecification.TargetElement );

                            continue;
                        }

                        aspect = messageLocation.ExecuteUserCode(
                            () => (IAspect)CustomAttributeHelper.ConstructRuntimeObject( aspectConstruction ) );
                    }
                    else
                    {
                        aspectConstruction = null;
                        aspect = aspectSpecification.Aspect;
                    }

                    SymAspectInstance childSymAspectInstance = null;

                    // With symbols enabled, a standalone child gets its own usage record, keyed by
                    // the aspect type and its target. Otherwise it shares the parent's symbol
                    // instance, which may be null.
                    if ( this.symAspectModule != null )
                    {
                        if ( aspectSpecification.RepresentAsStandalone )
                        {
                            TypeDefDeclaration aspectType;

                            // The aspect's type comes from the runtime object when one exists,
                            // else from the constructor's declaring type in the construction.
                            if ( aspect != null )
                            {
                                aspectType = targetElement.Module.Cache.GetType( aspect.GetType() )
                                    .GetTypeDefinition();
                            }
                            else
                            {
                                // ReSharper disable once PossibleNullReferenceException
                                aspectType = aspectConstruction.Constructor.DeclaringType.GetTypeDefinition();
                            }

                            SymAspectUsage symAspectUsage =
                                this.symAspectModule.CreateSymAspectUsage( aspectType, targetElement );
                            childSymAspectInstance = new SymAspectInstance( targetElement );
                            symAspectUsage.Instances.Add( childSymAspectInstance );
                        }
                        else
                        {
                            childSymAspectInstance = symAspectInstance;
                        }
                    }

                    // The child carries the configuration given by the provider. Adding it to
                    // newAspects places it into the next round when called during a round.
                    var childAspectInstance = new AspectInstanceInfo(
                        childSymAspectInstance,
                        targetElement,
                        aspect,
                        aspectConstruction,
                        aspectSpecification.AspectConfiguration );

                    newAspects.Add( targetElement, childAspectInstance );
                }
            }
        }

        /// <summary>
        /// Adds the storage for an aspect's runtime instance. There is always a static readonly
        /// field on the implementation type, plus an instance field on the target's declaring type
        /// when the aspect is instance-scoped. Instances that need no runtime instance get no
        /// fields.
        /// </summary>
        private void EmitAspectInitialization( AspectWeaverInstance aspectWeaverInstance )
        {
            // This does not imply aspectWeaverInstance.IsInstanceScoped because for multicast aspects we have to create
            // an aspect runtime instance for each method that is tagged as a subject of the multicast.
            if ( !aspectWeaverInstance.RequiresRuntimeInstance )
            {
                return;
            }

            ITypeSignature systemAspectType = aspectWeaverInstance.AspectType;

            // The static field is named "a" plus the instance index. Index 7 gives "a7", which is
            // unique within the implementation type because indices are never reused.
            FieldDefDeclaration aspectInstanceField = new FieldDefDeclaration
            {
                Name = "a" + aspectWeaverInstance.Index,
                Attributes = FieldAttributes.FamANDAssem | FieldAttributes.InitOnly | FieldAttributes.Private |
                             FieldAttributes.Static,
                FieldType = systemAspectType
            };

            aspectWeaverInstance.AspectImplementationType.Fields.Add( aspectInstanceField );

            string fieldName = "aspect" + aspectWeaverInstance.Index;

            // Instance-scoped aspects also need a per-object field. Its name is "aspect" plus the
            // index, passed through DebuggerSpecialNames, and it is added to the target element's
            // parent type.
            if ( aspectWeaverInstance.IsInstanceScoped )
            {
                FieldDefDeclaration instanceAspectField = new FieldDefDeclaration
                {
                    Name = DebuggerSpecialNames.GetDeclarationSpecialName( fieldName ),
                    Attributes = FieldAttributes.Private,
                    FieldType = systemAspectType
                };

                // Marked NotSerialized only on target frameworks that support serialization, so
                // the per-object aspect copy is left out of serialized state.
                if ( this.Project.TargetFramework.SupportsSerialization )
                {
                    instanceAspectField.Attributes |= FieldAttributes.NotSerialized;
                }

                ((TypeDefDeclaration) aspectWeaverInstance.TargetElement.ParentType).Fields.Add( instanceAspectField );
                aspectWeaverInstance.AspectRuntimeInstanceField = new AspectRuntimeInstanceField( aspectInstanceField, instanceAspectField );

                // Only instance-scoped aspects are registered with the weaver's type
                // initialization hook. Static-only ones get the pair with a null instance field.
                aspectWeaverInstance.AspectWeaver.PopulateTypeInitializationManager( aspectWeaverInstance );
            }
            else
            {
                aspectWeaverInstance.AspectRuntimeInstanceField = new AspectRuntimeInstanceField( aspectInstanceField, null );
            }
        }

        /// <summary>
        /// Builds a sealed type that derives from System.Object and adds it to the module. It
        /// registers the type with the type initialization manager for static scope and marks it
        /// compiler-generated. The type gets a static constructor whose body is only a return.
        /// </summary>
        private TypeDefDeclaration CreateGlobalImplementationType( ReflectionObjectCache reflectionObjectCache )
        {
            string implementationTypeName = this.GetNextAspectImplementationTypeName();

            TypeDefDeclaration implementationType = new TypeDefDeclaration
                                                    {
                                                            Name = implementationTypeName,
                                                            Attributes = TypeAttributes.Sealed
                                                    };

            // The base type is looked up by its assembly-qualified name against mscorlib in the
            // module's cache.
            implementationType.BaseType = (IType) this.Project.Module.Cache.GetType( "System.Object, mscorlib" );

            this.Project.Module.Types.Add( implementationType );

            this.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(
                implementationType,
                reflectionObjectCache,
                TypeInitializationClientScopes.Static );

            CompilerGeneratedAttributeHelper.AddAttributes( implementationType );

            MethodDefDeclaration cctorMethod = new MethodDefDeclaration
                                               {
                                                       Name = ".cctor",
                                                       Attributes = MethodAttributes.HideBySig
                                                                    | MethodAttributes.Private
                                                                    | MethodAttributes.RTSpecialName
                                                                    | MethodAttributes.SpecialName
                                                                    | MethodAttributes.Static
                                               };

            implementationType.Methods.Add( cctorMethod );

            cctorMethod.ReturnParameter = new ParameterDeclaration
                                          {
                                                  ParameterType =
                                                          this.Project.Module.Cache.GetIntrinsic(
                                                                  IntrinsicType.Void )
                                          };
            // The root block and one sequence are created explicitly, because the writer needs a
            // sequence to attach to before it can emit.
            cctorMethod.MethodBody.RootInstructionBlock = cctorMethod.MethodBody.CreateInstructionBlock();

            InstructionSequence instructionSequence =
                    cctorMethod.MethodBody.RootInstructionBlock.AddInstructionSequence();

            using ( InstructionWriter writer = InstructionWriter.GetInstance() )
            {
                writer.AttachInstructionSequence( instructionSequence );
                // A hidden sequence point keeps the debugger from stopping in this generated
                // constructor.
                writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

                writer.EmitInstruction( OpCodeNumber.Ret );

                writer.DetachInstructionSequence();
            }

            return implementationType;
        }

        /// <summary>
        /// Builds the next implementation type name from a hexadecimal counter. The fifth call
        /// passes "a_5" and the twenty-sixth passes "a_1a" to the name generator for the module.
        /// </summary>
        private string GetNextAspectImplementationTypeName()
        {
            this.nextAspectImplementationTypeId++;

            return ImplementationNameGenerator.GetImplementationTypeName(
                    this.Project.Module,
                    string.Format( CultureInfo.InvariantCulture, "a_{0:x}", this.nextAspectImplementationTypeId ) );
        }

        /// <summary>
        /// Creates an implementation type for aspects on one target type. Unlike the global type it
        /// gets no explicit static constructor. Its base is resolved through the target's module
        /// cache with intrinsic substitution disallowed.
        /// </summary>
        private TypeDefDeclaration CreateLocalImplementationType( TypeDefDeclaration targetTypeDef,
                                                                  ReflectionObjectCache cache )
        {
            string implementationTypeName = this.GetNextAspectImplementationTypeName();

            TypeDefDeclaration implementationType = new TypeDefDeclaration
                                                    {
                                                            Attributes = TypeAttributes.Sealed,
                                                            Name = implementationTypeName
                                                    };
            this.Project.Module.Types.Add( implementationType );

            implementationType.BaseType = (IType) targetTypeDef.Module.Cache.GetType(
                    typeof(object),
                    BindingOptions.DisallowIntrinsicSubstitution );
            CompilerGeneratedAttributeHelper.AddAttributes( implementationType );

            this.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(
                implementationType,
                cache,
                TypeInitializationClientScopes.Static );

            return implementationType;
        }

        /// <summary>
        /// Runs the pipeline in a fixed order: dependencies, custom attributes, providers, then
        /// rounds and transformations, the InitializeCurrentAspects advice, metrics and licensing.
        /// Any step that reports failure stops the rest and returns false.
        /// </summary>
        public override bool Execute()
        {
            ModuleDeclaration module = this.Project.Module;
            // Passing false may yield null, which turns off every symbol record made below.
            this.symAspectModule = SymAspectModule.GetInstance( module, false );

            this.annotationRepository = this.Project.GetService<IAnnotationRepositoryService>( true );
            this.compilerAdapterService = this.Project.GetService<ICompilerAdapterService>( true );

            if ( this.annotationRepository == null )
            {
                throw new AssertionFailedException( "Cannot get AnnotationRepositoryTask." );
            }

            this.AspectInfrastructureTask = AspectInfrastructureTask.GetTask( this.Project );
            if ( this.AspectInfrastructureTask == null )
            {
                throw new AssertionFailedException( "Cannot get AspectInfrastructureTask." );
            }

            // Must be set before ProcessAspectDependencies, which looks up dependency parsers
            // through it.
            this.PlugInManager = PlugInManager.Get( this.Project );

            using ( CoreBenchmark.AspectWeaver?.Measure( "ProcessAspectDependencies" ) )
            {
                this.ProcessAspectDependencies( module );
            }

            using ( CoreBenchmark.AspectWeaver?.Measure( "ProcessCustomAttributes" ) )
            {
                // ProcessCustomAttributes creates discoveredAspects, so it has to run before
                // ProcessAspectProviders adds to that dictionary.
                if ( !this.ProcessCustomAttributes( module ) )
                {
                    return false;
                }
            }

            using ( CoreBenchmark.AspectWeaver?.Measure( "ProcessAspectProviders" ) )
            {
                if ( !this.ProcessAspectProviders( module ) )
                {
                    return false;
                }
            }

            // With nothing discovered, the task succeeds without initializing, advising, counting
            // metrics or checking licenses.
            if ( this.discoveredAspects.Count == 0 )
            {
                CoreTrace.AspectWeaver?.WriteLine( "No aspect." );

                return true;
            }

            if ( !this.InitializeAspectsAndProvideTransformations( module ) )
            {
                return false;
            }

            this.ProvideInitializeCurrentAspectsAdvice( module );

            this.UpdateMetrics();

            using ( CoreBenchmark.AspectWeaver?.Measure( "ValidateLicensing" ) )
            {
                if ( !this.ValidateLicensing() )
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads dependency attributes on the assembly manifest. Each one must name a target type;
        /// one without a target type writes error LA0115 and is not stored.
        /// </summary>
        private void ProcessAspectDependencies( ModuleDeclaration module )
        {
            this.DiscoverAspectDependencies(
                module.AssemblyManifest,
                delegate( AspectDependencyAttributeInfo aspectDependencyAttributeInfo )
                {
                    if ( aspectDependencyAttributeInfo.TargetType == null )
                    {
                        AspectWeaverMessageSource.Instance.Write(
                            module.AssemblyManifest,
                            SeverityType.Error,
                            "LA0115",
                            aspectDependencyAttributeInfo.AspectDependency.GetType().Name );
                    }
                    else
                    {
                        this.assemblyLevelDependencies.Add(
                            aspectDependencyAttributeInfo.TargetType.GetTypeDefinition(),
                            aspectDependencyAttributeInfo );
                    }
                } );
        }

        /// <summary>
        /// Builds the first discoveredAspects from annotations of aspect types found by the
        /// annotation repository. Each usable annotation is constructed into a runtime IAspect. It
        /// returns false only when the constructed object implements an IAspect interface from a
        /// different assembly identity.
        /// </summary>
        private bool ProcessCustomAttributes( ModuleDeclaration module )
        {
            TypeDefDeclaration aspectType = module.FindType( typeof(IAspect) ).GetTypeDefinition();

            IEnumerator<IAnnotationInstance> customAttributeEnumerator =
                    this.annotationRepository.GetAnnotationsOfType( aspectType, true, true );

            this.discoveredAspects = new StructuredDeclarationDictionary<AspectInstanceInfo>( module );

            while ( customAttributeEnumerator.MoveNext() )
            {
                // Lets a build cancellation interrupt a long scan by throwing.
                BuildCancellationManager.CancellationToken.ThrowIfCancellationRequested();

                IAnnotationInstance customAttribute = customAttributeEnumerator.Current;

                CoreTrace.AspectWeaver?.WriteLine(
                        "Processing attribute {{{0}}} on {{{1}}}.",
                        customAttribute.Value.Constructor.DeclaringType,
                        customAttribute.TargetElement );

                // Annotations on methods named InitializeAspects are skipped by name alone,
                // whatever their declaring type.
                if ( customAttribute.TargetElement is IMethod { Name: "InitializeAspects" } )
                {
                    CoreTrace.AspectWeaver?.WriteLine( "Skipping because it is InitializeAspects." );
                    continue;
                }

                // Custom attribute declarations whose target lies in another module are skipped.
                // Other annotation kinds from other modules are still processed.
                if ( customAttribute.TargetElement.Module != module &&
                        customAttribute is CustomAttributeDeclaration )
                {
                    continue;
                }

                if ( customAttribute.TargetElement is IMethod &&
                        this.compilerAdapterService.IsExtensionBlockMetadata(
                                customAttribute.TargetElement ) )
                {
                    continue;
                }

                object customAttributeObject;

                // If construction fails, the message is written together with any assembly load
                // failure log, and the binding log is written. The annotation is then skipped and
                // the scan goes on.
                try
                {
                    customAttributeObject = CustomAttributeHelper.ConstructRuntimeObject( customAttribute.Value );
                }
                catch ( CustomAttributeConstructorException exception )
                {
                    Exception failureException = ExceptionHelper.FindAssemblyLoadFailure( exception );
                    string failureLog = null;

                    string message = failureException == null
                                         ? exception.Message
                                         : exception.Message + " " +
                                           ExceptionHelper.PrepareAssemblyLoadFailureLog( failureException,
                                                                                          out failureLog );

                    AspectWeaverMessageSource.Instance.Write(
                                                            customAttribute.Value.Constructor,
                                                            SeverityType.Error,
                                                            "LA0014",
                                                            message );

                    ExceptionHelper.WriteBindingLog( failureLog );

                    continue;
                }

                // The object is compared by interface full name. A match means an IAspect of the
                // same name but a different identity, which is reported as LA0194 and stops the
                // whole step. No match at all is treated as an internal assertion failure.
                if ( customAttributeObject is not IAspect aspect )
                {
                    Type[] interfaces = customAttributeObject.GetType().GetInterfaces();
                    Type aspectInterface = null;

                    for ( int i = 0; i < interfaces.Length; i++ )
                    {
                        if ( interfaces[i].FullName == typeof(IAspect).FullName )
                        {
                            aspectInterface = interfaces[i];
                            break;
                        }
                    }

                    if ( aspectInterface != null )
                    {
                        AspectWeaverMessageSource.Instance.Write(
                            customAttribute.Value.Constructor.DeclaringType,
                            SeverityType.Error,
                            "LA0194",
                            customAttributeObject.GetType()
                                              ?.AssemblyQualifiedName,
                            aspectInterface.AssemblyQualifiedName,
                            typeof(IAspect).AssemblyQualifiedName );

                        return false;
                    }

                    throw new AssertionFailedException(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Cannot cast {{{0}}} to {{{1}}}.",
                            customAttributeObject.GetType()?.AssemblyQualifiedName,
                            typeof(IAspect).AssemblyQualifiedName ) );
                }

                SymAspectInstance symAspectInstance = null;

                // The symbol instance is attached to the usage only if the symbol module returns
                // one for this annotation.
                if ( this.symAspectModule != null )
                {
                    SymAspectUsage symAspectUsage =
                        this.symAspectModule.GetSymAspectUsage( customAttribute, true );

                    if ( symAspectUsage != null )
                    {
                        symAspectInstance = new SymAspectInstance( customAttribute.TargetElement );
                        symAspectUsage.Instances.Add( symAspectInstance );
                    }
                }

                // Instances from custom attributes carry the annotation value as their
                // construction and no configuration.
                var aspectInstanceInfo = new AspectInstanceInfo(
                        symAspectInstance,
                        customAttribute.TargetElement,
                        aspect,
                        customAttribute.Value,
                        null );

                this.discoveredAspects.Add( customAttribute.TargetElement, aspectInstanceInfo );
            }

            return true;
        }

        /// <summary>
        /// Asks every registered IAspectProvider service for aspects, skipping null services. Each
        /// result is added to discoveredAspects. This step always returns true.
        /// </summary>
        private bool ProcessAspectProviders( ModuleDeclaration module )
        {
            foreach ( var aspectProvider in this.Project.GetServices<IAspectProvider>() )
            {
                BuildCancellationManager.CancellationToken.ThrowIfCancellationRequested();

                if ( aspectProvider == null )
                {
                    continue;
                }

                MessageLocation providerLocation = MessageLocation.Of( aspectProvider.GetType() );

                // ToList forces the whole enumeration inside ExecuteUserCode, so errors thrown by
                // provider code are attributed to the provider type.
                List<AspectInstance> aspectInstances = providerLocation.ExecuteUserCode(
                        () => aspectProvider.ProvideAspects( this.Project.Module.Assembly.GetSystemAssembly() )
                                .ToList() );

                TypeDefDeclaration aspectProviderType = module.FindType( aspectProvider.GetType() )
                        .GetTypeDefinition();

                SymAspectInstance symAspectInstance = null;

                // With symbols enabled, each provider gets a usage on the assembly manifest and
                // one instance shared by all the aspects it provides.
                if ( this.symAspectModule != null )
                {
                    symAspectInstance = new SymAspectInstance( aspectProviderType );

                    SymAspectUsage symAspectUsage =
                            this.symAspectModule.CreateSymAspectUsage( aspectProviderType, module.AssemblyManifest );
                    symAspectUsage.Instances.Add( symAspectInstance );
                }

                this.PopulateAspectInstances(
                        MessageLocation.Unknown,
                        aspectInstances,
                        aspectProviderType,
                        symAspectInstance,
                        this.discoveredAspects );
            }

            return true;
        }

        /// <summary>
        /// Runs the discovery rounds, then the transformation pass. It returns false on a provider
        /// cycle or when any error has been recorded by the end of transformations.
        /// </summary>
        private bool InitializeAspectsAndProvideTransformations( ModuleDeclaration module )
        {
            using ( InstructionWriter instructionWriter = InstructionWriter.GetInstance() )
            {
                // The global entry gets no target type and receives the factory method rather than
                // an already built type.
                this.globalImplementationDetailsType =
                        new AspectTargetTypeInfo( null, this.CreateGlobalImplementationType );

                using ( CoreBenchmark.AspectWeaver?.Measure( "DiscoverAndInitializeAspects" ) )
                {
                    int round = 0;

                    // Each round initializes every pending aspect. The children of those aspects
                    // become the next round's pending set, and the loop ends when a round produces
                    // none.
                    while ( this.discoveredAspects.Count > 0 )
                    {
                        // The check runs before the work of each round. A chain of providers that
                        // still yields children when round reaches 65 is reported as a cycle
                        // instead of being expanded further.
                        if ( round > provideAspectsCycleHeuristicDepth )
                        {
                            ReportAspectProviderCycleError();
                            return false;
                        }

                        CoreTrace.AspectWeaver?.WriteLine( "Initializing aspect instances: round {0}.", round );

                        this.stagedAspects = new StructuredDeclarationDictionary<AspectInstanceInfo>( module );
                        this.discoveredAspects.Visit(
                                delegate( IMetadataDeclaration declaration, AspectInstanceInfo aspectInstanceInfo )
                                {
                                    BuildCancellationManager.CancellationToken.ThrowIfCancellationRequested();
                                    this.InitializeAspectInstance(
                                            instructionWriter,
                                            aspectInstanceInfo,
                                            this.stagedAspects );
                                    return true;
                                } );

                        // The staged set becomes the new discovered set. stagedAspects is cleared,
                        // so repository queries between rounds do not count the same items twice.
                        this.discoveredAspects = this.stagedAspects;
                        this.stagedAspects = null;
                        round++;
                    }
                }

                // Once discovery ends, only the aspects dictionary is left for repository queries.
                this.discoveredAspects = null;

                using ( CoreBenchmark.AspectWeaver?.Measure( "ProvideTransformations" ) )
                {
                    CoreTrace.AspectWeaver?.WriteLine( "Providing aspect transformations." );

                    // Transformations are requested only after all rounds finish, so every
                    // instance sees the complete set of aspects.
                    this.Aspects.Visit(
                        ( metadataDeclaration, aspectInstanceInfo ) => aspectInstanceInfo.ProvideAspectTransformations() );

                    if ( Messenger.Current.ErrorCount > 0 )
                    {
                        return false;
                    }

                    // The discovery-completed event fires only when transformations produced no
                    // errors.
                    this.OnAspectsDiscoveryCompleted();
                }
            }

            return true;
        }

        /// <summary>
        /// If AspectUtilities.InitializeCurrentAspects is found in the module, calls to it are
        /// replaced by an InitializeCurrentAspectsAdvice that is given this task.
        /// </summary>
        private void ProvideInitializeCurrentAspectsAdvice( ModuleDeclaration module )
        {
            INamedType aspectUtilitiesType = (INamedType) module.Cache.GetType( typeof(AspectUtilities) );
            IMethod initializeCurrentAspectsMethod = module.FindMethod( aspectUtilitiesType, "InitializeCurrentAspects" );

            if ( initializeCurrentAspectsMethod != null )
            {
                this.AspectInfrastructureTask.CodeWeaverInternal.AddMethodLevelAdvice(
                    new InitializeCurrentAspectsAdvice( this ),
                    null,
                    JoinPointKinds.InsteadOfCall,
                    new Singleton<MetadataDeclaration>( (MetadataDeclaration) initializeCurrentAspectsMethod ) );
            }
        }

        /// <summary>
        /// Counts aspect instances and distinct weavers (per aspect type and token type), but only
        /// when usage metrics are enabled.
        /// </summary>
        private void UpdateMetrics()
        {
            if ( CompilerUsage.Enabled )
            {
                CompilerUsage.AspectInstanceCount.Increment( this.Aspects.Count );
                CompilerUsage.AspectWeaverCount.Increment( this.aspectWeavers.Count );
            }
        }
        /// <summary>
        /// Adds the number of enhanced types to the symbol module and to the usage metrics. It then
        /// fails if the license manager rejects the project or if any error has been written so
        /// far.
        /// </summary>
        private bool ValidateLicensing()
        {
            this.symAspectModule.EnhancedTypesCount += this.TypeCounter.Count;

            CompilerUsage.EnhancedTypeCount.Increment( this.TypeCounter.Count );

            if ( !LocalLicenseManager.Instance.FinishInstanceLicenseRequirementsCheck( this.Project ) )
            {
                return false;
            }

            if ( Messenger.Current.ErrorCount > 0 )
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Collects the aspect types still pending that implement IAspectProvider and reports them
        /// in one LA0160 message at the first of them, joined with "; ".
        /// </summary>
        private void ReportAspectProviderCycleError()
        {
            HashSet<ITypeSignature> providers = new();

            this.discoveredAspects.Visit(
                delegate( IMetadataDeclaration declaration, AspectInstanceInfo aspectInstanceInfo )
                {
                    if ( aspectInstanceInfo.AspectType.IsAssignableToRuntimeType( typeof(IAspectProvider) ) )
                    {
                        providers.Add( aspectInstanceInfo.AspectType );
                    }

                    return true;
                } );

            AspectWeaverMessageSource.Instance.Write(
                providers.First().GetTypeDefinition(),
                SeverityType.Error,
                "LA0160",
                string.Join( "; ", providers.Select( at => at.GetReflectionName() ) ) );
        }

        /// <summary>
        /// Initializes one aspect instance. It resolves or creates the weaver for its type and
        /// target kind and picks the implementation type info. It then runs validation,
        /// initialization and preparation, emits the runtime fields, registers the instance and
        /// queues its children into newAspects. Any failed check returns early without registering.
        /// </summary>
        private void InitializeAspectInstance( InstructionWriter instructionWriter,
                                               AspectInstanceInfo aspectInstanceInfo,
                                               StructuredDeclarationDictionary<AspectInstanceInfo> newAspects )
        {
            ModuleDeclaration module = this.Project.Module;

            ITypeSignature aspectType;

            // A runtime object gives the aspect type, including generic instances. Otherwise the
            // constructor's declaring type in the construction is used.
            if ( aspectInstanceInfo.Aspect != null )
            {
                aspectType = module.FindType( aspectInstanceInfo.Aspect.GetType(), BindingOptions.RequireGenericInstance );
            }
            else
            {
                aspectType = aspectInstanceInfo.AspectConstruction.Constructor.DeclaringType;
            }

            TypeDefDeclaration aspectTypeDef = aspectType.GetTypeDefinition();

            CoreTrace.AspectWeaver?.WriteLine(
                "Initializing aspect {{{0}}} on declaration {{{1}}}.",
                aspectTypeDef,
                aspectInstanceInfo.TargetElement );

            AspectWeaver aspectWeaver;

            Tuple<TypeDefDeclaration, TokenType> weaverKey =
                new( aspectTypeDef, aspectInstanceInfo.TargetElement.GetTokenType() );

            // On the first use of a key, plug-ins declared on the aspect type hierarchy are loaded
            // before the weaver is requested. A NullAspectWeaver is used when no plug-in supplies
            // one.
            if ( !this.aspectWeavers.TryGetValue( weaverKey, out aspectWeaver ) )
            {
                // Load again the configuration in the case a PlugIn has a [RequirePostSharp] custom attribute.
                this.LoadPlugIns( aspectTypeDef );

                aspectWeaver = this.PlugInManager.GetAspectWeaver( aspectType ) ?? new NullAspectWeaver();

                // If weaver initialization throws, context naming the aspect type is pushed and
                // the exception is rethrown. The weaver is not cached, so a later instance with
                // the same key tries again.
                try
                {
                    aspectWeaver.Initialize( this, aspectTypeDef, weaverKey.Item2 );
                }
                catch
                {
                    ExceptionContext.Push(
                        "Initializing aspect weaver {{{0}}}.",
                        aspectTypeDef );

                    throw;
                }

                this.aspectWeavers.Add( weaverKey, aspectWeaver );
            }

            CoreTrace.AspectWeaver?.WriteLine( "Selected aspect weaver {{{0}}}.", aspectWeaver.GetType().Name );

            // An invalid weaver is kept in the cache, so every later instance with the same key is
            // skipped too.
            if ( !aspectWeaver.IsValid )
            {
                CoreTrace.AspectWeaver?.WriteLine( "Skipping this aspect because it has no valid license." );
                return;
            }

            // The target type is the target itself when it is a type, the declaring type for
            // members, or the declaring method's type for parameters. A type defined in another
            // module is treated as having none.
            TypeDefDeclaration targetTypeDef = null;
            IType targetType = aspectInstanceInfo.TargetElement as IType;
            if ( targetType == null )
            {
                if ( aspectInstanceInfo.TargetElement is IMember targetMember )
                {
                    targetType = targetMember.DeclaringType;
                }
                else if ( aspectInstanceInfo.TargetElement is ParameterDeclaration targetParameter )
                {
                    targetType = targetParameter.DeclaringMethod.DeclaringType;
                }
            }

            if ( targetType != null )
            {
                targetTypeDef = targetType.GetTypeDefinition();

                if ( targetTypeDef.Module != module )
                {
                    targetTypeDef = null;
                }
            }

            AspectTargetTypeInfo targetTypeInfo;
            // Aspects without a local target type share the global implementation details. Others
            // share one entry per target type.
            if ( targetTypeDef == null )
            {
                targetTypeInfo = this.GlobalImplementationDetailsType;
            }
            else
            {
                if ( !this.aspectTargetTypes.TryGetValue( targetTypeDef, out targetTypeInfo ) )
                {
                    targetTypeInfo = new AspectTargetTypeInfo(
                        targetTypeDef,
                        cache => this.CreateLocalImplementationType( targetTypeDef, cache ) );

                    this.aspectTargetTypes.Add( targetTypeDef, targetTypeInfo );
                }
            }

            if ( !aspectWeaver.ValidateAspectInstance( aspectInstanceInfo ) )
            {
                CoreTrace.AspectWeaver?.WriteLine(
                    "Skipping this aspect instance AspectWeaver.ValidateAspectInstance returned false." );

                return;
            }

            // The index is consumed once Initialize runs, even if Validate or
            // PopulateDynamicAdvices then reject the instance, so registered instances may have
            // gaps in their indices.
            AspectWeaverInstance aspectWeaverInstance = aspectWeaver.GetInstance( aspectInstanceInfo );

            aspectWeaverInstance.InitializeAspect();
            aspectWeaverInstance.Initialize( this.aspectInstanceIndex, aspectInstanceInfo.SymAspectInstance );
            this.aspectInstanceIndex++;

            if ( !aspectWeaverInstance.Validate() )
            {
                CoreTrace.AspectWeaver?.WriteLine(
                    "Skipping this aspect instance AspectWeaverInstance.Validate returned false." );
                return;
            }

            if ( !aspectWeaverInstance.PopulateDynamicAdvices() )
            {
                return;
            }

            // Initialize the advice infrastructure and prepare aspect instances for instrumentation only if
            // the instance is valid and has an instance.

            aspectWeaverInstance.Prepare( instructionWriter, targetTypeInfo );

            // Runtime fields are emitted only for instances that passed every check, right before
            // the instance is registered.
            this.EmitAspectInitialization( aspectWeaverInstance );

            this.Aspects.Add( aspectInstanceInfo.TargetElement, aspectWeaverInstance );
            if ( aspectInstanceInfo.SymAspectInstance != null )
            {
                aspectInstanceInfo.SymAspectInstance.IsValid = true;
            }
            // IsInitialized lets GetAspectInstances leave this item out of the discovered count,
            // because it already appears among the initialized aspects.
            aspectInstanceInfo.IsInitialized = true;

            // Children go into newAspects, which during discovery is the staged set for the next
            // round.
            this.PopulateAspectInstances( aspectWeaverInstance, newAspects );
        }

        /// <summary>
        /// Resolved in Initialize from the RequirePostSharp attribute type.
        /// </summary>
        private TypeDefDeclaration requirePostSharpAttributeType;

        /// <summary>
        /// Hands every RequirePostSharp attribute on an aspect type, its non-mscorlib base types
        /// and all implemented interfaces to the auto-detect task. The HashSet guard means a type
        /// shared by several paths is processed once.
        /// </summary>
        private void LoadPlugIns( TypeDefDeclaration aspectTypeDef )
        {
            if ( !this.aspectTypesAnalyzedForPlugIns.Add( aspectTypeDef ) )
            {
                return;
            }

            IEnumerator<CustomAttributeDeclaration> customAttributeEnumerator =
                    aspectTypeDef.CustomAttributes.GetByTypeEnumerator( this.requirePostSharpAttributeType );

            while ( customAttributeEnumerator.MoveNext() )
            {
                this.autoDetectTask.ProcessRequirePostSharpAttribute( customAttributeEnumerator.Current, true );
            }

            if ( aspectTypeDef.BaseType != null && !aspectTypeDef.BaseTypeDef.Module.IsMscorlib )
            {
                this.LoadPlugIns( aspectTypeDef.BaseTypeDef );
            }

            foreach ( InterfaceImplementationDeclaration implementInterface in aspectTypeDef.InterfaceImplementations )
            {
                this.LoadPlugIns( implementInterface.ImplementedInterface.GetTypeDefinition() );
            }
        }

        /// <summary>
        /// Adds the effect waivers declared on a declaration to effectWaivers. An attribute without
        /// arguments adds "*", and one with a string array adds each entry. A null array adds
        /// nothing, and AddIfAbsent keeps the set free of duplicates.
        /// </summary>
        internal void LoadWaivedEffects( MetadataDeclaration declaration, Set<string> effectWaivers )
        {
            foreach ( CustomAttributeDeclaration customAttribute in declaration.CustomAttributes )
            {
                ITypeSignature type = customAttribute.Constructor.DeclaringType.TranslateType(
                    this.AspectInfrastructureTask.Project.Module );

                if ( type.IsAssignableTo( this.waiveAspectEffectAttribute ) )
                {
                    if ( customAttribute.ConstructorArguments.Count == 0 )
                    {
                        effectWaivers.AddIfAbsent( "*" );
                    }
                    else
                    {
                        string[] waivedAspectTypes = (string[])customAttribute.ConstructorArguments[0].Value
                                .GetRuntimeValue();

                        if ( waivedAspectTypes != null )
                        {
                            foreach ( string waiver in waivedAspectTypes )
                            {
                                effectWaivers.AddIfAbsent( waiver );
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns only instances that finished initialization. Pending or staged aspects are not
        /// included.
        /// </summary>
        public IEnumerable<AspectWeaverInstance> GetAspectsOnTarget( IMetadataDeclaration target )
        {
            return this.Aspects.GetItems( target );
        }

        /// <summary>
        /// Combines initialized, staged and still uninitialized discovered aspects for the element,
        /// in that order. Example: 2 initialized, 1 staged and 3 discovered of which 1 is
        /// initialized give an array of 5. The staged item goes at index 2 and the two
        /// uninitialized discovered items at 3 and 4.
        /// </summary>
        IAspectInstance[] IAspectRepositoryService.GetAspectInstances( object reflectionElement )
        {
            MetadataDeclaration declaration = this.MapReflectionElement( reflectionElement );

            AspectWeaverInstance[] initializedAspects =
                this.aspects.GetItems( declaration ) ?? EmptyArray<AspectWeaverInstance>.GetInstance();

            int countInitialized = initializedAspects.Length;

            AspectInstanceInfo[] stagedAspects = null;
            int countStaged = 0;
            if ( this.stagedAspects != null )
            {
                stagedAspects = this.stagedAspects.GetItems( declaration ) ?? EmptyArray<AspectInstanceInfo>.GetInstance();
                countStaged = stagedAspects.Length;
            }

            AspectInstanceInfo[] discoveredAspects = null;
            int countDiscovered = 0;
            if ( this.discoveredAspects != null )
            {
                discoveredAspects = this.discoveredAspects.GetItems( declaration ) ?? EmptyArray<AspectInstanceInfo>.GetInstance();

                foreach ( AspectInstanceInfo discoveredAspect in discoveredAspects )
                {
                    if ( !discoveredAspect.IsInitialized )
                    {
                        countDiscovered++;
                    }
                }
            }

            // With nothing to add, the initialized array is returned as is, which may be the
            // shared empty instance.
            if ( countInitialized == 0 && countStaged == 0 && countDiscovered == 0 )
            {
                return initializedAspects;
            }

            IAspectInstance[] allInstances = new IAspectInstance[countInitialized + countStaged + countDiscovered];

            if ( countInitialized > 0 )
            {
                initializedAspects.CopyTo( allInstances, 0 );
            }

            if ( countStaged > 0 )
            {
                stagedAspects.CopyTo( allInstances, countInitialized );
            }

            if ( countDiscovered > 0 )
            {
                int i = countInitialized + countStaged;
                foreach ( AspectInstanceInfo discoveredAspect in discoveredAspects )
                {
                    if ( !discoveredAspect.IsInitialized )
                    {
                        allInstances[i++] = discoveredAspect;
                    }
                }
            }

            return allInstances;
        }

        /// <summary>
        /// Maps a reflection object to a declaration in this module, throwing
        /// ArgumentOutOfRangeException when no mapping exists.
        /// </summary>
        private MetadataDeclaration MapReflectionElement( object reflectionElement )
        {
            if ( !this.Project.Module.FindDeclaration(
                    reflectionElement,
                    true,
                    out MetadataDeclaration declaration,
                    out TokenType tokenType ) )
            {
                throw new ArgumentOutOfRangeException( nameof(reflectionElement), "Cannot map the reflection element." );
            }

            return declaration;
        }

        /// <summary>
        /// Returns true if any initialized, discovered or staged aspect on the declaration is
        /// assignable to the given type, so subclasses of the requested aspect type also match.
        /// </summary>
        bool IAspectRepositoryService.HasAspect( object declaration, Type aspectType )
        {
            ITypeSignature systemAspectType = this.Project.Module.FindType( aspectType );
            MetadataDeclaration targetDeclaration = this.MapReflectionElement( declaration );

            IEnumerator<AspectWeaverInstance> instances = this.aspects.GetItemsEnumerator( targetDeclaration );
            while ( instances.MoveNext() )
            {
                ITypeSignature aspectToCheck = instances.Current.AspectType;
                if ( aspectToCheck.IsAssignableTo( systemAspectType ) )
                {
                    return true;
                }
            }

            if ( this.discoveredAspects != null )
            {
                IEnumerator<AspectInstanceInfo> discoveredInstances =
                    this.discoveredAspects.GetItemsEnumerator( targetDeclaration );
                while ( discoveredInstances.MoveNext() )
                {
                    ITypeSignature aspectToCheck = discoveredInstances.Current.AspectType;
                    if ( aspectToCheck.IsAssignableTo( systemAspectType ) )
                    {
                        return true;
                    }
                }
            }

            if ( this.stagedAspects != null )
            {
                IEnumerator<AspectInstanceInfo> stagedInstances =
                    this.stagedAspects.GetItemsEnumerator( targetDeclaration );
                while ( stagedInstances.MoveNext() )
                {
                    ITypeSignature aspectToCheck = stagedInstances.Current.AspectType;
                    if ( aspectToCheck.IsAssignableTo( systemAspectType ) )
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Explicit implementation that stores handlers in the private delegate, which
        /// OnAspectsDiscoveryCompleted invokes.
        /// </summary>
        event EventHandler IAspectRepositoryService.AspectDiscoveryCompleted
        {
            add => this.aspectDiscoveryCompleted += value;
            remove => this.aspectDiscoveryCompleted -= value;
        }

        /// <summary>
        /// Raised once per Execute, after transformations succeed, with empty event arguments.
        /// </summary>
        private void OnAspectsDiscoveryCompleted()
        {
            this.aspectDiscoveryCompleted?.Invoke( this, EventArgs.Empty );
        }
    }
}
