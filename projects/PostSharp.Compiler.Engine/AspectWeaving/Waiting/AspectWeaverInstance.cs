using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// An aspect applied to one element, as its <see cref="AspectWeaver"/> weaves it: created by
    /// <see cref="AspectWeaver.GetInstance"/>, then (by the aspect weaver task) initialized, validated, prepared
    /// (runtime fields in the implementation type) and asked for its transformations.
    /// </summary>
    public abstract class AspectWeaverInstance : ITaggable, IAspectInstance
    {
        private readonly Dictionary<TagId, object> tags = new Dictionary<TagId, object>();
        private AspectTargetTypeInfo targetTypeInfo;
        private AspectConfiguration aspectConfiguration;
        private bool aspectConfigurationRead;
        private int linesOfCodeAvoided;
        private List<AspectDependency> dependencies;
        private List<AspectDependency> typeLevelDependencies;

        protected AspectWeaverInstance( AspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo )
        {
            this.AspectWeaver = aspectWeaver;
            this.AspectInstanceInfo = aspectInstanceInfo;
            this.TargetElement = aspectInstanceInfo.TargetElement;
            this.Aspect = aspectInstanceInfo.Aspect;
            this.RequiresRuntimeInstance = aspectWeaver.RequiresRuntimeInstance;
            this.linesOfCodeAvoided = aspectWeaver.LinesOfCodeAvoidedImplicitBase;

            // The build-time reflection object of the target, passed to the aspect's build-time methods.
            this.TargetReflectionObject = this.TargetElement.GetReflectionObjectImpl( null, null, BindingOptions.Default );
        }

        public AspectWeaver AspectWeaver { get; }

        public AspectInstanceInfo AspectInstanceInfo { get; }

        public MetadataDeclaration TargetElement { get; }

        public object TargetReflectionObject { get; }

        /// <summary>
        /// The aspect (its build-time instance).
        /// </summary>
        public IAspect Aspect { get; }

        public ITypeSignature AspectType => this.AspectInstanceInfo.AspectType;

        /// <summary>
        /// The custom attribute that constructs the aspect, or <b>null</b> for an aspect given as an object.
        /// </summary>
        public IAnnotationValue AspectConstruction => this.AspectInstanceInfo.AspectConstruction;

        /// <summary>
        /// Rank of the instance among the aspects of the module (names of the runtime fields, ordering of equal aspects).
        /// </summary>
        public int Index { get; private set; }

        public SymAspectInstance SymAspectInstance { get; private set; }

        internal AspectSerializationData SerializationData { get; set; }

        public AspectRuntimeInstanceField AspectRuntimeInstanceField { get; set; }

        /// <summary>
        /// The field holding the runtime reflection object of the target, when the weaver requires it.
        /// </summary>
        public FieldDefDeclaration RuntimeReflectionObjectField { get; private set; }

        /// <summary>
        /// The type that holds the runtime fields of the aspect (given by <see cref="Prepare"/>).
        /// </summary>
        public TypeDefDeclaration AspectImplementationType { get; private set; }

        public bool RequiresRuntimeInstance { get; protected set; }

        /// <summary>
        /// Whether the aspect has an instance per instance of the target's type.
        /// </summary>
        public bool IsInstanceScoped
            => this.Aspect is IInstanceScopedAspect && this.TargetElement switch
            {
                TypeDefDeclaration type => (type.Attributes & (TypeAttributes.Abstract | TypeAttributes.Sealed)) != (TypeAttributes.Abstract | TypeAttributes.Sealed),
                IMember member => !IsStatic( member ),
                _ => false
            };

        /// <summary>
        /// The priority of the aspect (its configuration, else 0); orders aspects that no dependency orders.
        /// </summary>
        public int Priority => this.GetConfigurationValue<AspectConfiguration, int>( c => c.AspectPriority, this.AspectWeaver.DefaultConfiguration?.AspectPriority ?? 0 );

        public IList<AspectDependency> Dependencies => this.dependencies ?? (this.dependencies = new List<AspectDependency>( this.AspectWeaver.Dependencies ));

        public IList<AspectDependency> TypeLevelDependencies
            => this.typeLevelDependencies ?? (this.typeLevelDependencies = new List<AspectDependency>( this.AspectWeaver.TypeLevelDependencies ));

        private static bool IsStatic( IMember member )
            => member switch
            {
                IMethod method => method.IsStatic,
                FieldDefDeclaration field => field.IsStatic,
                PropertyDeclaration property => property.IsStatic,
                EventDeclaration @event => @event.IsStatic,
                _ => false
            };

        internal void Initialize( int index, SymAspectInstance symAspectInstance )
        {
            this.Index = index;
            this.SymAspectInstance = symAspectInstance;
            this.OnInitialized();
        }

        protected virtual void OnInitialized()
        {
        }

        /// <summary>
        /// Gets the packages that a licence must grant for the instance to be woven (checked by the aspect weaver
        /// task once all instances are prepared).
        /// </summary>
        protected virtual LicensedPackages GetLicenseRequirements() => LicensedPackages.Framework;

        /// <summary>
        /// Runs the build-time initialization of the aspect; the level classes call the aspect's
        /// <c>CompileTimeInitialize</c>.
        /// </summary>
        public virtual void InitializeAspect()
        {
        }

        /// <summary>
        /// Runs the aspect's <c>CompileTimeValidate</c>; <b>false</b> skips the instance.
        /// </summary>
        public virtual bool Validate()
        {
            if ( this.Aspect is IValidableAnnotation validable )
            {
                bool valid = true;
                this.AspectWeaver.ExecuteUserCode( this.AspectWeaver.AspectType, () => valid = validable.CompileTimeValidate( this.TargetReflectionObject ) );
                return valid;
            }

            return true;
        }

        /// <summary>
        /// Whether a type that the target uses (return, parameter or location type) can be woven: not a ref struct
        /// (error LA0190).
        /// </summary>
        protected virtual bool ValidateTargetTypeSignature( ITypeSignature type )
        {
            if ( type == null )
            {
                return true;
            }

            ITypeSignature nakedType = type.GetNakedType( TypeNakingOptions.IgnoreManagedPointers );

            if ( this.AspectWeaver.CompilerAdapterService != null && this.AspectWeaver.CompilerAdapterService.IsByRefLikeType( nakedType ) )
            {
                AspectWeaverMessageSource.Instance.Write( this.TargetElement, SeverityType.Error, "LA0190", this.AspectWeaver.GetAspectDisplayName(), this.TargetElement, nakedType );
                return false;
            }

            return true;
        }

        private readonly List<AdviceWeaver> dynamicAdviceWeavers = new List<AdviceWeaver>();

        /// <summary>
        /// Adds the advices that the aspect provides at build time (dynamic advising: the advice instances of an
        /// <see cref="IAdviceProvider"/>, each given to the plug-ins' weaver of its kind with the aspect member it names);
        /// <b>false</b> on error.
        /// </summary>
        public virtual bool PopulateDynamicAdvices()
        {
            if ( !( this.Aspect is IAdviceProvider provider ) )
                return true;

            List<AdviceInstance> advices = null;
            this.AspectWeaver.ExecuteUserCode( this.AspectWeaver.AspectType, () => advices = provider.ProvideAdvices( this.TargetReflectionObject )?.ToList() );
            if ( advices == null )
                return true;

            ModuleDeclaration module = this.AspectWeaver.Module;
            Dictionary<IFactory<AdviceWeaver>, AdviceWeaver> adviceWeavers = new Dictionary<IFactory<AdviceWeaver>, AdviceWeaver>();

            foreach ( AdviceInstance advice in advices )
            {
                IType adviceType = (IType) module.FindType( advice.GetType() );
                IFactory<AdviceWeaver> factory = this.AspectWeaver.AspectWeaverTask.PlugInManager.GetDynamicAdviceWeaverFactory( adviceType );
                if ( factory == null )
                {
                    AspectWeaverMessageSource.Instance.Write( this.TargetElement, SeverityType.Error, "LA0047", adviceType );
                    return false;
                }

                MetadataDeclaration aspectMember = advice.AspectMember is MethodBase method
                    ? module.FindMethod( method, BindingOptions.Default ).GetMethodDefinition()
                    : module.FindField( (FieldInfo) advice.AspectMember, BindingOptions.Default ).GetFieldDefinition();
                this.AspectWeaver.AddAdvice( adviceWeavers, factory, new AdviceInfo( advice, aspectMember, this.AspectType.GetGenericContext(), module ) );
            }

            foreach ( AdviceWeaver adviceWeaver in adviceWeavers.Values )
            {
                adviceWeaver.EndAddAdvices();
                this.RequiresRuntimeInstance |= adviceWeaver.RequiresRuntimeInstance;
                this.dynamicAdviceWeavers.Add( adviceWeaver );
            }

            return true;
        }

        /// <summary>
        /// Prepares the runtime infrastructure of the instance in the implementation type of its target type.
        /// </summary>
        internal virtual void Prepare( InstructionWriter instructionWriter, AspectTargetTypeInfo targetTypeInfo )
        {
            // The instance is woven: the licence it requires is checked with the others at the end of the aspect discovery.
            LocalLicenseManager.Instance.AddInstanceLicenseRequirement( this.AspectWeaver.AspectWeaverTask.Project, this.GetLicenseRequirements(),
                                                                        MessageLocation.Of( this.TargetElement ), this.AspectWeaver.GetAspectDisplayName() );

            this.targetTypeInfo = targetTypeInfo;
            this.AspectImplementationType = targetTypeInfo.ImplementationType;

            if ( this.AspectWeaver.RequiresRuntimeReflectionObject )
            {
                this.RuntimeReflectionObjectField = this.GetRuntimeReflectionObjectField( this.AspectWeaver.ReflectionObjectBuilder, this.TargetElement, this.TargetElement.ParentType );
            }

            // The runtime instance (the prototype field of the implementation type) is created by the type's static
            // constructor.
            if ( this.RequiresRuntimeInstance )
            {
                this.AspectWeaver.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(
                    this.AspectImplementationType, new AspectInitializationClient( this ), TypeInitializationClientScopes.Static );
            }
        }

        /// <summary>
        /// The static field that holds the runtime reflection object of a declaration (made once per declaration in the
        /// implementation type), or <b>null</b> when the object cannot be cached.
        /// </summary>
        public FieldDefDeclaration GetRuntimeReflectionObjectField( ReflectionObjectBuilder builder, MetadataDeclaration declaration, object parentDeclaration )
            => this.targetTypeInfo.ReflectionObjectCache.GetOrAddField( builder, declaration, parentDeclaration, this.AspectImplementationType );

        /// <summary>
        /// Whether the runtime instance is initialized at run time (<c>RuntimeInitialize</c> of the aspect, given the
        /// reflection object of the target).
        /// </summary>
        public bool RequiresRuntimeInstanceInitialization => this.AspectWeaver.GetRuntimeInitializeMethod() != null && this.RuntimeReflectionObjectField != null;

        /// <summary>
        /// Emits the call of <c>RuntimeInitialize</c> on the runtime instance of the aspect.
        /// </summary>
        public void EmitRuntimeInitialization( InstructionWriter writer, InstructionBlock block )
        {
            InstructionSequence sequence = block.AddInstructionSequence( null, NodePosition.After, null );
            writer.AttachInstructionSequence( sequence );
            writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
            writer.EmitInstructionField( OpCodeNumber.Ldsfld, this.AspectRuntimeInstanceField.PrototypeField );
            writer.EmitInstructionField( OpCodeNumber.Ldsfld, this.RuntimeReflectionObjectField );
            writer.EmitInstructionMethod( OpCodeNumber.Callvirt, this.TargetElement.Module.FindMethod( this.AspectWeaver.GetRuntimeInitializeMethod(), BindingOptions.Default ) );
            writer.DetachInstructionSequence();
        }

        /// <summary>
        /// Emits, into the initializer of an object, the object's own instance of the instance-scoped aspect, made by
        /// the prototype (<c>CreateInstance</c>, given the object); in the second stage, once the members are imported
        /// into it, its <c>RuntimeInitializeInstance</c>. At the start of a constructor, the prototype stands in the
        /// field while it is empty, for the advices that run before the instance is made (the field initializers, the
        /// base constructor), as 034's woven renders show (<c>HyperlinkUserException.g.cs</c>).
        /// </summary>
        public void EmitInstanceInitialization( InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope )
        {
            ModuleDeclaration module = block.MethodBody.Module;
            INamedType scopedAspectType = (INamedType) module.Cache.GetType( typeof(IInstanceScopedAspect) );
            IField instanceField = this.AspectRuntimeInstanceField.InstanceFieldCanonicalGenericInstance;

            InstructionSequence sequence = block.AddInstructionSequence( null, NodePosition.After, null );
            writer.AttachInstructionSequence( sequence );
            writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

            if ( scope == TypeInitializationClientScopes.BeforeInstanceConstructor )
            {
                InstructionSequence endSequence = block.AddInstructionSequence( null, NodePosition.After, null );
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                writer.EmitInstructionField( OpCodeNumber.Ldfld, instanceField );
                writer.EmitBranchingInstruction( OpCodeNumber.Brtrue, endSequence );
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                writer.EmitInstructionField( OpCodeNumber.Ldsfld, this.AspectRuntimeInstanceField.PrototypeField );
                writer.EmitInstructionField( OpCodeNumber.Stfld, instanceField );
            }
            else if ( scope == TypeInitializationClientScopes.Instance )
            {
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                writer.EmitInstructionField( OpCodeNumber.Ldsfld, this.AspectRuntimeInstanceField.PrototypeField );
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                writer.EmitInstructionMethod( OpCodeNumber.Newobj, module.FindMethod( (INamedType) module.Cache.GetType( typeof(AdviceArgs) ), ".ctor" ) );
                writer.EmitInstructionMethod( OpCodeNumber.Callvirt, module.FindMethod( scopedAspectType, nameof(IInstanceScopedAspect.CreateInstance) ) );
                writer.EmitInstructionType( OpCodeNumber.Castclass, instanceField.FieldType );
                writer.EmitInstructionField( OpCodeNumber.Stfld, instanceField );
            }
            else
            {
                this.AspectRuntimeInstanceField.EmitLoadField( writer );
                writer.EmitInstructionMethod( OpCodeNumber.Callvirt, module.FindMethod( scopedAspectType, nameof(IInstanceScopedAspect.RuntimeInitializeInstance) ) );
            }

            writer.DetachInstructionSequence();
        }

        /// <summary>
        /// Emits the construction of the aspect from its custom attribute (constructor arguments, then the named fields
        /// and properties) into the prototype field.
        /// </summary>
        public void EmitAspectConstruction( InstructionWriter writer )
        {
            IAnnotationValue construction = this.AspectConstruction;
            ModuleDeclaration module = this.TargetElement.Module;
            IMethod constructor = (IMethod) construction.Constructor.Translate( module );

            foreach ( MemberValuePair argument in construction.ConstructorArguments )
            {
                argument.Value.EmitLoadValue( writer );
            }

            writer.EmitInstructionMethod( OpCodeNumber.Newobj, constructor );

            TypeDefDeclaration aspectTypeDef = constructor.DeclaringType.GetTypeDefinition();

            foreach ( MemberValuePair namedArgument in construction.NamedArguments )
            {
                writer.EmitInstruction( OpCodeNumber.Dup );
                namedArgument.Value.EmitLoadValue( writer );

                if ( namedArgument.MemberKind == MemberKind.Field )
                {
                    writer.EmitInstructionField( OpCodeNumber.Stfld, module.FindField( aspectTypeDef.FindField( namedArgument.MemberName ).Field, BindingOptions.Default ) );
                }
                else
                {
                    IMethod setter = aspectTypeDef.FindProperty( namedArgument.MemberName ).Property.Setter;
                    writer.EmitInstructionMethod( OpCodeNumber.Callvirt, module.FindMethod( setter, BindingOptions.Default ) );
                }
            }

            writer.EmitInstructionField( OpCodeNumber.Stsfld, this.AspectRuntimeInstanceField.PrototypeField );
        }

        /// <summary>
        /// Asks the aspect (an <see cref="IAspectProvider"/>) for the aspects it provides.
        /// </summary>
        public virtual IEnumerable<AspectInstance> ProvideAspects()
        {
            if ( this.Aspect is IAspectProvider provider )
            {
                IEnumerable<AspectInstance> aspects = null;
                this.AspectWeaver.ExecuteUserCode( this.AspectWeaver.AspectType, () => aspects = provider.ProvideAspects( this.TargetReflectionObject ) );
                return aspects;
            }

            return null;
        }

        public abstract void ProvideAspectTransformations( AspectWeaverTransformationAdder adder );

        /// <summary>
        /// Adds the transformations of the instance, then those of the advices of its aspect type, to the aspect
        /// infrastructure, between the instance's markers; <c>true</c> (the visit of the aspects goes on).
        /// </summary>
        public bool ProvideAspectTransformations()
        {
            AspectWeaverTransformationAdder adder = new AspectWeaverTransformationAdder( this );
            this.ProvideAspectTransformations( adder );

            foreach ( AdviceWeaver adviceWeaver in this.AspectWeaver.AdviceWeavers.Concat( this.dynamicAdviceWeavers ) )
            {
                adviceWeaver.ProvideTransformations( this, adder );
            }

            return true;
        }

        AspectConfiguration IAspectInstance.AspectConfiguration => this.AspectConfiguration;

        ObjectConstruction IAspectInstance.AspectConstruction => AnnotationValue.ToObjectConstruction( this.AspectConstruction, null );

        Type IAspectInstance.AspectType => this.AspectType.GetSystemType( null, null );

        /// <summary>
        /// The type of the serializer that stores the aspect into the woven assembly: the one of the configuration (of
        /// the instance, else the <see cref="AspectConfigurationAttribute"/> of the aspect class, else the weaver's), else
        /// <see cref="BinaryAspectSerializer"/> for a <c>[Serializable]</c> aspect class, <see cref="PortableAspectSerializer"/>
        /// for a <c>[PSerializable]</c> one or one that names its <c>[Serializer]</c>; <b>null</b> (the aspect is
        /// constructed from its custom attribute) for another.
        /// </summary>
        public virtual Type GetSerializerType()
        {
            Type aspectType = this.AspectType.GetSystemType( null, null );

            return this.GetConfigurationObject<AspectConfiguration, Type>( c => c.SerializerType )
                   ?? ((AspectConfigurationAttribute) Attribute.GetCustomAttribute( aspectType, typeof(AspectConfigurationAttribute), true ))?.SerializerType
                   ?? this.AspectWeaver.DefaultConfiguration?.SerializerType
                   ?? (aspectType.IsSerializable ? typeof(BinaryAspectSerializer) : null)
                   ?? (aspectType.IsDefined( typeof(PSerializableAttribute), false ) || aspectType.IsDefined( typeof(SerializerAttribute), false )
                           ? typeof(PortableAspectSerializer) : null);
        }

        /// <summary>
        /// The configuration of the aspect: the one given with the instance (by an aspect provider), else the one the
        /// aspect gives for its target (<see cref="IAspectBuildSemantics.GetAspectConfiguration"/>).
        /// </summary>
        private AspectConfiguration AspectConfiguration
        {
            get
            {
                if ( !this.aspectConfigurationRead )
                {
                    this.aspectConfigurationRead = true;
                    this.aspectConfiguration = this.AspectInstanceInfo.AspectConfiguration;

                    if ( this.aspectConfiguration == null && this.Aspect is IAspectBuildSemantics buildSemantics )
                    {
                        this.AspectWeaver.ExecuteUserCode( this.AspectWeaver.AspectType,
                                                           () => this.aspectConfiguration = buildSemantics.GetAspectConfiguration( this.TargetReflectionObject ) );
                    }
                }

                return this.aspectConfiguration;
            }
        }

        /// <summary>
        /// Reads a value of the aspect's configuration (<b>null</b> where the configuration gives none).
        /// </summary>
        public TValue GetConfigurationObject<TConfiguration, TValue>( Func<TConfiguration, TValue> getter )
            where TConfiguration : AspectConfiguration
            where TValue : class
            => this.AspectConfiguration is TConfiguration configuration ? getter( configuration ) : null;

        /// <summary>
        /// Reads a value of the aspect's configuration, or <paramref name="defaultValue"/> where it gives none.
        /// </summary>
        public TValue GetConfigurationValue<TConfiguration, TValue>( Func<TConfiguration, TValue?> getter, TValue defaultValue = default )
            where TConfiguration : AspectConfiguration
            where TValue : struct
            => (this.AspectConfiguration is TConfiguration configuration ? getter( configuration ) : null) ?? defaultValue;

        /// <summary>
        /// What to do where the aspect cannot be woven: the named argument <c>UnsupportedTargetAction</c> of the
        /// aspect's custom attribute, else <see cref="UnsupportedTargetAction.Default"/>.
        /// </summary>
        public UnsupportedTargetAction GetUnsupportedTargetAction()
        {
            MemberValuePair argument = this.AspectConstruction?.NamedArguments["UnsupportedTargetAction"];
            return argument == null ? UnsupportedTargetAction.Default : (UnsupportedTargetAction) Convert.ToInt32( argument.Value.Value );
        }

        /// <summary>
        /// The weaving-symbol attributes of the join points that the instance adds (the lines of code it saves).
        /// </summary>
        public SymJoinPointAttributes GetWeavingSymbolAttributes() => new SymJoinPointAttributes { LinesOfCodeAvoided = this.linesOfCodeAvoided };

        /// <summary>
        /// Counts the lines of code that an advice of the aspect saves at this target.
        /// </summary>
        protected void IncrementLinesOfCodeAvoided( IMethod adviceMethod )
        {
            this.linesOfCodeAvoided += this.AspectWeaver.GetImplicitLinesOfCodeAvoidedByAdvice( adviceMethod );
        }

        public T GetTag<T>( TagId tagId ) => this.tags.TryGetValue( tagId, out object value ) ? (T) value : default;

        public void SetTag<T>( TagId tagId, T value ) => this.tags[tagId] = value;

        public override string ToString() => string.Format( "{0} on {1} ({2})", this.AspectWeaver.GetAspectDisplayName(), this.TargetElement, this.Index );
    }
}
