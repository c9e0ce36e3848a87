/*
 * Weaves classes and structs marked with PSerializableAttribute so the portable serialization
 * runtime can write and read them field by field. For each module, framework and runtime
 * references are resolved once into SerializationReferences, and one generated activator type is
 * shared. For each target, a SerializableWeaverInstance registers a structural transformation, and
 * its Implement method does the work. Implement must call ValidateType first. That call picks the
 * base serializer, the base constructor, the methods to override and the persistent fields, and
 * every later builder reads them. Implement then adds a serialization constructor, a nested
 * Serializer type and the activator, and registers the type with the plug-in task.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.SerializationTypes;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Serialization;
using PostSharp.Serialization;

/// <summary>
/// Weaves the <see cref="PSerializableAttribute"/> pattern.
/// </summary>
internal sealed partial class SerializableAspectWeaver : TypeLevelAspectWeaver
{

    /// <summary>
    /// Initializes a new <see cref="SerializableAspectWeaver" />.
    /// </summary>
    public SerializableAspectWeaver()
        : base( PSerializableConfiguration, MulticastTargets.Class | MulticastTargets.Struct )
    {
        // The woven code needs no aspect instance and no reflection object at run time, because
        // all behavior is emitted directly into the target type.
        this.RequiresRuntimeInstance = false;
        this.RequiresRuntimeReflectionObject = false;
    }

    /// <summary>
    /// These four fields are shared by every SerializableWeaverInstance of this weaver, and all of
    /// them are set in Initialize except activatorTypeDef.
    /// </summary>
    private SerializationTransformation serializationTransformation;
    private SerializationReferences runtimeInitializerCache;
    private SerializableAspectWeaverPlugIn serializerLocatorFactory;
    /// <summary>
    /// This field stays null until the first call to AddActivator. After that it marks that the
    /// module already has its activator type, so later targets do not add a second one.
    /// </summary>
    private TypeDefDeclaration activatorTypeDef;

    protected override void Initialize()
    {
        this.serializationTransformation = new SerializationTransformation( this );
        // The references come from the module's cache, with InitializeRuntimeInitializeCache as
        // the factory. They are therefore resolved once per module and not once per target type.
        this.runtimeInitializerCache = Module.Cache.GetItem<SerializationReferences>( InitializeRuntimeInitializeCache );
        // The task registered under IBuildTimeSerializerLocatorFactory must really be a
        // SerializableAspectWeaverPlugIn. Otherwise this cast throws InvalidCastException during
        // initialization.
        this.serializerLocatorFactory = (SerializableAspectWeaverPlugIn) (object) AspectWeaverTask.Project.Tasks.GetTask<IBuildTimeSerializerLocatorFactory>();
        this.CanTargetAspects = true;
    }

    protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
    {
        return new SerializableWeaverInstance( this, aspectInstanceInfo );
    }

    /// <summary>
    /// This factory is handed to the module cache in Initialize and runs only when no
    /// SerializationReferences is cached yet.
    /// </summary>
    private SerializationReferences InitializeRuntimeInitializeCache()
    {
        return new SerializationReferences( Module );
    }

    #region RuntimeInitializeCache

    static readonly AspectConfigurationAttribute PSerializableConfiguration = new AspectConfigurationAttribute();

    /// <summary>
    /// Holds every type, constructor and method reference into the framework and the serialization
    /// runtime that the generated code calls or derives from. All of them are resolved against the
    /// module being woven.
    /// </summary>
    sealed class SerializationReferences
    {
        public readonly INamedType ObjectType;
        public readonly IMethod ObjectConstructor;
        public readonly INamedType BaseValueType;
        public readonly INamedType MarshalByRefObjectType;
        public readonly IMethod MarshalByRefObjectConstructor;
        public readonly INamedType AttributeType;
        public readonly IMethod AttributeConstructor;

        public readonly MethodSignature ConstructorSignature;
        public readonly INamedType NonSerializedAttributeType;

        public readonly INamedType ReferenceSerializerType;
        public readonly IMethod ReferenceSerializerConstructor;
        public readonly MethodDefDeclaration CreateInstanceMethod;

        public readonly INamedType ValueSerializerType;
        public readonly IMethod ValueSerializerConstructor;

        public readonly INamedType SerializableAttributeType;
        public readonly INamedType SerializerAttributeType;
        public readonly IMethod SerializerAttributeConstructor;

        public readonly IMethod ReferenceSerializeObject;
        public readonly IMethod ReferenceDeserializeFields;

        public readonly IMethod ValueSerializeObject;
        public readonly IMethod ValueDeserializeObject;

        public readonly IMethod ArgumentsWriterSetValue;
        public readonly IMethod ArgumentsReaderGetValue;

        public readonly IMethod InvalidOperationConstructor;

        public SerializationReferences( ModuleDeclaration module )
        {
            this.ObjectType = (INamedType) module.FindType( typeof(System.Object), BindingOptions.DisallowIntrinsicSubstitution );
            this.ObjectConstructor = module.FindMethod( this.ObjectType, ".ctor", 0 );
            this.BaseValueType = (INamedType) module.FindType( typeof(ValueType) );
            // MarshalByRefObject is looked up without throwing, so this field may be null. Its
            // constructor is then also left null, and ValidateType tests the type for null before
            // comparing with it.
            this.MarshalByRefObjectType = (INamedType) module.FindType( typeof(MarshalByRefObject), BindingOptions.DontThrowException );
            if ( this.MarshalByRefObjectType != null )
                this.MarshalByRefObjectConstructor = module.FindMethod( this.MarshalByRefObjectType, ".ctor", 0 );
            this.AttributeType = (INamedType) module.FindType( typeof(Attribute) );
            this.AttributeConstructor = module.FindMethod( this.AttributeType, ".ctor", 0 );


            // This is the signature instance void .ctor(PortableFormatterConstructorContext). It
            // is used to find an existing serialization constructor on the target or its base, and
            // to type the parameter of the constructor added by AddReferenceTypeConstructor.
            this.ConstructorSignature =
                new MethodSignature( module,
                                    CallingConvention.HasThis,
                                    module.Cache.GetType( typeof(void) ),
                                    new IType[] { (IType) module.FindType( typeof(PortableFormatterConstructorContext)) },
                                    0 );

            this.NonSerializedAttributeType = (INamedType) module.FindType( typeof(PNonSerializedAttribute) );

            this.ReferenceSerializerType = (INamedType) module.FindType( typeof(ReferenceTypeSerializer) );
            this.ReferenceSerializerConstructor = module.FindMethod( this.ReferenceSerializerType, ".ctor", 0 );
            // This is the method definition that AddCreateInstanceMethod overrides in each
            // generated reference-type serializer.
            this.CreateInstanceMethod = this.ReferenceSerializerType.GetTypeDefinition().Methods.GetOneByName( "CreateInstance" );

            // This is the open generic ValueTypeSerializer<>. ValidateType closes it over each
            // struct target.
            this.ValueSerializerType = (INamedType) module.FindType( typeof(ValueTypeSerializer<>) );
            this.ValueSerializerConstructor = module.FindMethod( this.ValueSerializerType, ".ctor", 0 );

            this.SerializableAttributeType = (INamedType) module.FindType( typeof(PSerializableAttribute) );
            this.SerializerAttributeType = (INamedType) module.FindType( typeof(SerializerAttribute) );
            // This constructor takes one argument, the serializer type. AddSerializerType emits it
            // on each woven type, and ValidateType reads it back from base types.
            this.SerializerAttributeConstructor = module.FindMethod( this.SerializerAttributeType, ".ctor", 1 );

            this.ReferenceSerializeObject = module.FindMethod( this.ReferenceSerializerType, "SerializeObject" );
            this.ReferenceDeserializeFields = module.FindMethod( this.ReferenceSerializerType, "DeserializeFields" );

            this.ValueSerializeObject = module.FindMethod( this.ValueSerializerType, "SerializeObject" );
            this.ValueDeserializeObject = module.FindMethod( this.ValueSerializerType, "DeserializeObject" );

            // These two are kept as generic method definitions so that each persistent field can
            // instantiate them with its own field type.
            this.ArgumentsWriterSetValue = module.FindMethod( typeof(IArgumentsWriter).GetMethod("SetValue"), BindingOptions.RequireGenericDefinition );
            this.ArgumentsReaderGetValue = module.FindMethod( typeof(IArgumentsReader).GetMethod("GetValue"), BindingOptions.RequireGenericDefinition );

            // The parameterless InvalidOperationException constructor is thrown by the
            // CreateInstance override of abstract targets.
            this.InvalidOperationConstructor = module.FindMethod( typeof(InvalidOperationException).GetConstructor( System.Type.EmptyTypes ), BindingOptions.Default );
        }
    }

    #endregion

    #region AspectWeaverInstance

    /// <summary>
    /// Per-target state of the weaver. ValidateType fills the fields below, and the nested
    /// transformation instance reads them while it builds the serializer.
    /// </summary>
    class SerializableWeaverInstance : TypeLevelAspectWeaverInstance
    {


        /// <summary>
        /// This typed view of the base property lets the instance reach the private per-module
        /// fields of the outer weaver.
        /// </summary>
        private new SerializableAspectWeaver AspectWeaver { get { return (SerializableAspectWeaver) base.AspectWeaver; } }

        private IMethod baseConstructor;
        /// <summary>
        /// These are the instance fields to be serialized, in declaration order. The writer path
        /// and the reader path both iterate this same list.
        /// </summary>
        private List<FieldDefDeclaration> persistentFields;
        private readonly TypeDefDeclaration targetType;
        private ITypeSignature serializerType;
        private IMethod baseSerializerConstructor;
        private GenericMethodReference serializeObjectMethod;
        private GenericMethodReference deserializeObjectMethod;

        public SerializableWeaverInstance( SerializableAspectWeaver aspectWeaver,
                                         AspectInstanceInfo aspectInstanceInfo )
            : base( aspectWeaver, aspectInstanceInfo )
        {
            // The aspect targets only classes and structs, so the target element is taken to be a
            // type definition.
            this.targetType = (TypeDefDeclaration) this.TargetElement;
        }

        public override bool Validate()
        {
            // Targets that belong to a module other than the one the project is weaving are
            // skipped without weaving.
            if ( this.TargetElement.Module != this.AspectWeaver.AspectInfrastructureTask.Project.Module )
                return false;

            // Check the license.
            if ( !LicenseManager.Verify( this.TargetElement.Module, SeverityType.Error, LicenseRequirement.PortableClassLibrary, false ) )
                return false;

            // ValidateType is not called here. It runs later, inside Implement.
            return base.Validate();
        }


        /// <summary>
        /// Returns false after it has written an error message. Besides checking, it sets
        /// serializerType, baseSerializerConstructor, serializeObjectMethod,
        /// deserializeObjectMethod, baseConstructor and persistentFields, and these fields drive
        /// all of the code generation in Implement.
        /// </summary>
        private bool ValidateType()
        {
            // Interfaces are not supported.
            if ( this.targetType.IsInterface )
            {
                SerializationMessageSource.Instance.Write( this.targetType, SeverityType.Error, "SR0001", this.targetType );
                return false;
            }


            // Get all methods.

            this.serializeObjectMethod = new GenericMethodReference( this.AspectWeaver.runtimeInitializerCache.ReferenceSerializeObject.GetMethodDefinition(), GenericMap.Empty );
            // These defaults describe the plain reference-type serializer. The branches below
            // overwrite them for structs and for types that derive from another serializable type.
            this.deserializeObjectMethod = new GenericMethodReference( this.AspectWeaver.runtimeInitializerCache.ReferenceDeserializeFields.GetMethodDefinition(), GenericMap.Empty );

            this.serializerType = this.AspectWeaver.runtimeInitializerCache.ReferenceSerializerType;
            this.baseSerializerConstructor = this.AspectWeaver.runtimeInitializerCache.ReferenceSerializerConstructor;


            if ( this.targetType.BaseType == null )
            {
                // With no base type there is no base constructor to chain to, so the generated
                // constructor only returns.
                this.baseConstructor = null;
            }
            else if ( this.targetType.BaseType.Equals( this.AspectWeaver.runtimeInitializerCache.BaseValueType ) )
            {
                // A struct has no base constructor call. Its serializer is ValueTypeSerializer<T>,
                // with T closed over the canonical instance of the target. For example, struct
                // Pair<A,B> gets ValueTypeSerializer<Pair<A,B>>.
                this.baseConstructor = null;

                // The map fills the type arguments with the one target type and has no method
                // arguments.
                GenericMap genericMap = new GenericMap( this.AspectWeaver.Module,
                                                        new ITypeSignature[] { GenericHelper.GetCanonicalGenericInstance( (IGenericTypeDefinition) this.targetType ) },
                                                        (IList<ITypeSignature>) null );

                this.serializerType = ( (IGenericTypeDefinition) this.AspectWeaver.runtimeInitializerCache.ValueSerializerType ).GetGenericInstance( genericMap );

                this.baseSerializerConstructor = ( (IGenericMethodDefinition) this.AspectWeaver.runtimeInitializerCache.ValueSerializerConstructor ).GetGenericInstance( genericMap );

                this.serializeObjectMethod = new GenericMethodReference( this.AspectWeaver.runtimeInitializerCache.ValueSerializeObject.GetMethodDefinition(), genericMap );
                this.deserializeObjectMethod = new GenericMethodReference( this.AspectWeaver.runtimeInitializerCache.ValueDeserializeObject.GetMethodDefinition(), genericMap );

            }
            else if ( this.targetType.BaseType.Equals( this.AspectWeaver.runtimeInitializerCache.ObjectType ) )
            {
                // For Object, Attribute and MarshalByRefObject bases, the generated constructor
                // chains to the parameterless base constructor, and the default reference
                // serializer is kept.
                this.baseConstructor = this.AspectWeaver.runtimeInitializerCache.ObjectConstructor;
            }
            else if ( this.targetType.BaseType.Equals( this.AspectWeaver.runtimeInitializerCache.AttributeType ) )
            {
                this.baseConstructor = this.AspectWeaver.runtimeInitializerCache.AttributeConstructor;
            }
            else if ( this.AspectWeaver.runtimeInitializerCache.MarshalByRefObjectType != null && this.targetType.BaseType.Equals( this.AspectWeaver.runtimeInitializerCache.MarshalByRefObjectType ) )
            {
                this.baseConstructor = this.AspectWeaver.runtimeInitializerCache.MarshalByRefObjectConstructor;
            }
            else
            {
                // Any other base type must already be serializable itself. It must either carry a
                // SerializerAttribute or declare a nested type named Serializer.
                TypeDefDeclaration baseTypeDefinition = this.targetType.BaseTypeDef;


                // Check the base type has a SerializerAttribute.
                CustomAttributeDeclaration serializerAttribute = baseTypeDefinition.CustomAttributes.GetOneByType( this.AspectWeaver.runtimeInitializerCache.SerializerAttributeType );
                if ( serializerAttribute != null )
                {
                    // Use the serializer defined in the base type.
                    this.serializerType = (ITypeSignature) serializerAttribute.ConstructorArguments[0].Value.Value;
                }
                else
                {
                    // Check the base type has a conventional Serializer class.
                    TypeDefDeclaration serializerTypeDefinition = baseTypeDefinition.Types.GetByName( "Serializer" );
                    if (serializerTypeDefinition != null)
                    {
                        this.serializerType = serializerTypeDefinition;
                    }
                    else
                    {
                        // The base has neither marker, so one of two errors is reported, chosen by
                        // whether the base type carries PSerializableAttribute.
                        if (baseTypeDefinition.CustomAttributes.GetOneByType(AspectWeaver.runtimeInitializerCache.SerializableAttributeType) != null)
                        {
                            SerializationMessageSource.Instance.Write(
                                this.targetType,
                                SeverityType.Error,
                                "SR0007",
                                this.targetType);

                            return false;
                        }
                        else
                        {
                                SerializationMessageSource.Instance.Write(
                                this.targetType,
                                SeverityType.Error,
                                "SR0006",
                                this.targetType );

                            return false;
                        }
                    }
                }

                // This looks for the base type's own (PortableFormatterConstructorContext)
                // constructor. It yields null when none exists.
                this.baseConstructor = baseTypeDefinition.Methods.GetMethod(".ctor", this.AspectWeaver.runtimeInitializerCache.ConstructorSignature,
                                                                            BindingOptions.DontThrowException);

                // This branch runs only when the SerializerAttribute argument held null. The code
                // then falls back to the default reference serializer and lets a parameterless
                // base constructor stand in.
                if (this.serializerType == null)
                {
                    this.serializerType = AspectWeaver.runtimeInitializerCache.ReferenceSerializerType;

                    if (this.baseConstructor == null)
                    {
                        // If the base class does not have a serialization constructor, take its default constructor instead.
                        this.baseConstructor = MethodCollectionExtensions.GetMethod(baseTypeDefinition.Methods, ".ctor",
                                                                                    BindingOptions.DontThrowException,
                                                                                    m => m.ParameterCount == 0);
                        
                    }

                }

                // When a serializer was found through the attribute or through the nested type,
                // the base must have the serialization constructor. The parameterless fallback is
                // not tried in that case.
                if (this.baseConstructor == null)
                {
                    SerializationMessageSource.Instance.Write(
                        this.targetType,
                        SeverityType.Error,
                        "SR0002", this.targetType);

                    return false;
                }
                else
                {
                    // The generated constructor calls this base constructor, so it must be
                    // accessible from the target type.
                    if (!VisibilityHelper.IsVisible(this.baseConstructor, this.targetType))
                    {
                        SerializationMessageSource.Instance.Write(
                            this.targetType,
                            SeverityType.Error,
                            "SR0003", this.targetType, this.baseConstructor );

                        return false;
                    }                        
                }

                if (this.serializerType != null)
                {
                    // The generated Serializer type derives from this serializer, so the
                    // serializer must be a ReferenceTypeSerializer, visible from the target, not
                    // sealed and equipped with a parameterless constructor.
                    if (!this.serializerType.TranslateType(AspectWeaver.Module).IsAssignableTo(AspectWeaver.runtimeInitializerCache.ReferenceSerializerType))
                    {
                        SerializationMessageSource.Instance.Write(
                            baseTypeDefinition,
                            SeverityType.Error,
                            "SR0008",
                            baseTypeDefinition, this.serializerType);

                        return false;
                    }

                    TypeDefDeclaration serializerTypeDefinition = this.serializerType.GetTypeDefinition();

                    if (!VisibilityHelper.IsVisible(serializerTypeDefinition, this.targetType))
                    {
                        SerializationMessageSource.Instance.Write(
                           this.targetType,
                           SeverityType.Error,
                           "SR0009",
                           this.targetType, this.serializerType);

                        return false;
                    }

                    if (serializerTypeDefinition.IsSealed)
                    {
                        SerializationMessageSource.Instance.Write(
                           serializerTypeDefinition,
                           SeverityType.Error,
                           "SR0013",
                           serializerTypeDefinition, this.targetType);

                        return false;
                    }

                    this.baseSerializerConstructor = MethodCollectionExtensions.GetMethod(serializerTypeDefinition.Methods, ".ctor",
                                                                                          BindingOptions.DontThrowException,
                                                                                          m => m.ParameterCount == 0);


                    if (this.baseSerializerConstructor == null)
                    {
                        SerializationMessageSource.Instance.Write(
                           baseTypeDefinition,
                           SeverityType.Error,
                           "SR0010",
                           baseTypeDefinition, this.serializerType);

                        return false;
                    }


                    // The generic context of the target's base type maps the base's parameters to
                    // actual arguments. For example, Derived : Base<int> maps Base's T to int.
                    GenericMap context = ( (IGeneric) this.targetType.BaseType ).GetGenericContext(GenericContextOptions.None);

                    // SerializeObject and DeserializeFields are resolved on the base serializer
                    // and closed with that context. The generated serializer overrides them, which
                    // is why they must not be sealed.
                    this.serializeObjectMethod = serializerTypeDefinition.FindMethod( this.AspectWeaver.runtimeInitializerCache.ReferenceSerializeObject ).Apply( context );
                    this.deserializeObjectMethod = serializerTypeDefinition.FindMethod( this.AspectWeaver.runtimeInitializerCache.ReferenceDeserializeFields ).Apply( context );

                    if (this.serializeObjectMethod.Method.IsSealed)
                    {
                        SerializationMessageSource.Instance.Write(
                            this.serializeObjectMethod.Method,
                            SeverityType.Error,
                            "SR0012",
                            this.serializeObjectMethod.Method, this.targetType);
                        return false;
                    }
                    if (this.deserializeObjectMethod.Method.IsSealed)
                    {
                        SerializationMessageSource.Instance.Write(
                            this.deserializeObjectMethod.Method,
                            SeverityType.Error,
                            "SR0012",
                            this.deserializeObjectMethod.Method, this.targetType);
                        return false;
                    }
                }
            }


            // Ensures that all persistent fields are not readonly.
            this.persistentFields = new List<FieldDefDeclaration>( this.targetType.Fields.Count );
            foreach ( FieldDefDeclaration field in this.targetType.Fields )
            {
                // Static fields, fields marked PNonSerialized and delegate-typed fields are not
                // serialized.
                if ( !field.IsStatic )
                {
                    if ( field.CustomAttributes.Contains( this.AspectWeaver.runtimeInitializerCache.NonSerializedAttributeType ) )
                    {
                        continue;
                    }
                    if ( (bool) field.FieldType.BelongsToClassification( TypeClassifications.Delegate ) )
                    {
                        continue;
                    }


                    // Deserialization assigns each field with stfld after the object exists, so a
                    // readonly persistent field is rejected rather than written.
                    if ( field.IsReadOnly )
                    {
                        SerializationMessageSource.Instance.Write(
                            this.targetType,
                            SeverityType.Error,
                            "SR0004",
                            this.targetType, field );

                        return false;
                    }
                    else
                    {
                        this.persistentFields.Add( field );
                    }
                }
            }

            // Check that declared elements don't exist
            if ( this.targetType.Methods.GetMethod( ".ctor", this.AspectWeaver.runtimeInitializerCache.ConstructorSignature, BindingOptions.DontThrowException ) != null )
            {
                SerializationMessageSource.Instance.Write(
                  this.targetType,
                  SeverityType.Error,
                  "SR0005",
                  this.targetType );

                return false;
            }

            // AddSerializerType adds a nested type named Serializer. Derived types also find their
            // base serializer under this name.
            if ( this.targetType.Types.GetByName( "Serializer" ) != null )
            {
                SerializationMessageSource.Instance.Write(
                  this.targetType,
                  SeverityType.Error,
                  "SR0016",
                  this.targetType );

                return false;
            }


            return true;
        }


        /// <summary>
        /// Registers the transformation whose Implement method performs the validation and the
        /// emission.
        /// </summary>
        public override void ProvideAspectTransformations( AspectWeaverTransformationAdder adder )
        {
            adder.Add( this.TargetElement, new SerializationTransformationInstance( this.AspectWeaver.serializationTransformation, this ) );
        }

        #region SerializationTransformationInstance

        /// <summary>
        /// Implements serialization semantics.
        /// </summary>
        internal sealed class SerializationTransformationInstance : StructuralTransformationInstance
        {
            /// <summary>
            /// This is the weaver instance whose ValidateType results this transformation consumes.
            /// </summary>
            private readonly SerializableWeaverInstance serializationTaskInstance;

            public SerializationTransformationInstance( SerializationTransformation parent, SerializableWeaverInstance aspectWeaverInstance )
                : base( parent, aspectWeaverInstance )
            {
                this.serializationTaskInstance = aspectWeaverInstance;
            }

            /// <summary>
            /// When ValidateType fails, it has already reported the error, so the method returns
            /// without changing the type.
            /// </summary>
            public override void Implement( TransformationContext context )
            {
                TypeDefDeclaration targetType = (TypeDefDeclaration) context.TargetElement;

                // Validate the type.
                if ( !this.serializationTaskInstance.ValidateType() )
                    return;

                // Add .ctor.
                MethodDefDeclaration constructor;
                // Only reference types get the serialization constructor. Structs pass null, and
                // the constructor is read only on the reference-type path of AddSerializerType.
                if ( (bool) targetType.BelongsToClassification( TypeClassifications.ReferenceType ) )
                    constructor = this.AddReferenceTypeConstructor( targetType );
                else
                    constructor = null;

                // We are using an independent serializer type.
                TypeDefDeclaration serializerTypeDef = this.AddSerializerType( targetType, constructor );

                // A null result means SR0011 was reported. In that case the activator and the
                // registration are skipped.
                if (serializerTypeDef == null)
                    return;

                // Ensure that the enclosing types of the serializer type are accessible.
                MakeTypePublic( serializerTypeDef );

                this.AddActivator();

                

                // Registers the runtime type of the target with the plug-in task that this weaver
                // shares.
                this.serializationTaskInstance.AspectWeaver.serializerLocatorFactory.RegisterSerializableType(targetType.GetSystemType(null, null));
            }

            /// <summary>
            /// Builds a public sealed activator type and its assembly attribute at most once per
            /// weaver. Its CreateInstance(type, securityToken) returns null when the token is null,
            /// and otherwise returns System.Activator.CreateInstance(type).
            /// </summary>
            private void AddActivator()
            {
                 if ( this.serializationTaskInstance.AspectWeaver.activatorTypeDef  != null )
                    return;

                ModuleDeclaration module = this.serializationTaskInstance.AspectWeaver.Module;

                TypeDefDeclaration activatorTypeDef  = new TypeDefDeclaration();
                activatorTypeDef.Name = ImplementationNameGenerator.GetImplementationTypeName( module, "Activator" );
                activatorTypeDef.Attributes = TypeAttributes.Public | TypeAttributes.Sealed;
                // The field is set before the type is filled in, so every later call returns at
                // the guard above.
                this.serializationTaskInstance.AspectWeaver.activatorTypeDef  = activatorTypeDef;
                module.Types.Add( activatorTypeDef  );

                activatorTypeDef.BaseType = (IType) module.Cache.GetType( typeof (System.Object), BindingOptions.DisallowIntrinsicSubstitution );
                activatorTypeDef.InterfaceImplementations.Add( module.Cache.GetType( typeof (IActivator) ) );

                MethodDefDeclaration createInstanceMethod  = new MethodDefDeclaration();
                createInstanceMethod.Name = "CreateInstance";
                createInstanceMethod.Attributes = MethodAttributes.Public | MethodAttributes.Virtual;
                createInstanceMethod.CallingConvention = CallingConvention.HasThis;
                activatorTypeDef.Methods.Add( createInstanceMethod );
                createInstanceMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter( module.Cache.GetType( typeof (System.Object) ) );
                createInstanceMethod.Parameters.Add( new ParameterDeclaration( 0, "type", module.Cache.GetType( typeof (System.Type) ) ) );
                createInstanceMethod.Parameters.Add( new ParameterDeclaration( 1, "securityToken", module.Cache.GetType( typeof (ActivatorSecurityToken) ) ) );
                createInstanceMethod.MethodBody.RootInstructionBlock = createInstanceMethod.MethodBody.CreateInstructionBlock();
                // The sequences run in the order they were added. The null check comes first, and
                // it branches to the creation sequence.
                InstructionSequence defaultReturnSequence = createInstanceMethod.MethodBody.RootInstructionBlock.AddInstructionSequence();
                InstructionSequence createInstanceSequence = createInstanceMethod.MethodBody.RootInstructionBlock.AddInstructionSequence();
                using ( InstructionWriter writer  = new InstructionWriter() )
                {
                    writer.AttachInstructionSequence( defaultReturnSequence );
                    // Argument 0 is this and argument 1 is type, so Ldarg_2 loads securityToken.
                    writer.EmitInstruction( OpCodeNumber.Ldarg_2 );
                    writer.EmitBranchingInstruction( OpCodeNumber.Brtrue, createInstanceSequence );
                    writer.EmitInstruction( OpCodeNumber.Ldnull );
                    writer.EmitInstruction( OpCodeNumber.Ret );
                    writer.DetachInstructionSequence();

                    writer.AttachInstructionSequence( createInstanceSequence );
                    writer.EmitInstruction( OpCodeNumber.Ldarg_1 );
                    ITypeSignature typeTypeSignature = module.Cache.GetType( typeof (System.Type));
                    // The Activator.CreateInstance overload with a single System.Type parameter is
                    // looked up once and then cached in the module cache.
                    writer.EmitInstructionMethod( OpCodeNumber.Call,  module.Cache.GetItem( () => 
                    module.FindMethod(
                        (INamedType) module.FindType( typeof (System.Activator) ),
                        "CreateInstance",
                        delegate( MethodDefDeclaration m ) { return m.Parameters.Count == 1 && m.Parameters[0].ParameterType.Equals( typeTypeSignature ); }
                        ) ) );
                    writer.EmitInstruction( OpCodeNumber.Ret );
                    writer.DetachInstructionSequence();
                }
                ConstructorFactory.CreateDefaultConstructor( activatorTypeDef, MethodAttributes.Public );

                // An assembly-level ActivatorTypeAttribute names the generated activator type.
                CustomAttributeDeclaration serializerAttributeDecl = new CustomAttributeDeclaration( module.FindMethod( (INamedType) module.Cache.GetType( typeof ( ActivatorTypeAttribute) ), ".ctor" ) );
                serializerAttributeDecl.ConstructorArguments.Add(
                    new MemberValuePair(MemberKind.Parameter, 0, null,  new SerializedValue( TypeSerializationType.GetInstance( module ), activatorTypeDef  )) );
                module.AssemblyManifest.CustomAttributes.Add( serializerAttributeDecl );
            }

            #region MakeTypePublic

            /// <summary>
            /// Walks from the given type up through each declaring type. It stops at the outermost
            /// type, whose visibility is never changed.
            /// </summary>
            private void MakeTypePublic( TypeDefDeclaration typeDefinition )
            {
                for (TypeDefDeclaration type = typeDefinition; type.DeclaringType != null; type = type.DeclaringType)
                {
                    // NotPublic is zero, so public, internal and protected-internal nested types
                    // keep their visibility.
                    TypeAttributes nonPublicVisibilities = TypeAttributes.NotPublic;
                    switch (type.Attributes & TypeAttributes.VisibilityMask)
                    {
                        // Protected and private-protected become protected internal, and private
                        // becomes internal. For example, a private nested Inner that holds a
                        // Serializer becomes internal.
                        case TypeAttributes.NestedFamily:
                        case TypeAttributes.NestedFamANDAssem:
                            nonPublicVisibilities = TypeAttributes.NestedFamORAssem;
                            break;
                        case TypeAttributes.NestedPrivate:
                            nonPublicVisibilities = TypeAttributes.NestedAssembly;
                            break;
                    }
                    if (nonPublicVisibilities != 0)
                    {
                        // A declaring type from another module cannot be edited here, so an error
                        // is reported for it.
                        if (type.Module != typeDefinition.Module)
                        {
                            SerializationMessageSource.Instance.Write(    this.serializationTaskInstance.targetType, 
                                SeverityType.Error, "SR0014", this.serializationTaskInstance.targetType, type);
                        }
                        else
                        {
                            // Only the visibility bits are replaced, and all other type attributes
                            // are kept.
                            type.Attributes = (type.Attributes & ~TypeAttributes.VisibilityMask) | nonPublicVisibilities;
                        }
                    }
                }
            }

            #endregion

            #region AddSerializerType

            /// <summary>
            /// Adds the public nested Serializer type, fills it with the constructor and the
            /// overrides that suit the kind of target, and tags the target with
            /// SerializerAttribute. It returns null if the base serializer constructor is not
            /// visible.
            /// </summary>
            private TypeDefDeclaration AddSerializerType(TypeDefDeclaration targetType, MethodDefDeclaration constructor)
            {
                TypeDefDeclaration serializerTypeDef = new TypeDefDeclaration { Attributes = TypeAttributes.NestedPublic, Name = "Serializer" };
                targetType.Types.Add(serializerTypeDef);

                // Make this type generic too.
                foreach (GenericParameterDeclaration gp in targetType.GenericParameters)
                {
                    // In CLI metadata, a type nested in a generic type must redeclare every
                    // enclosing generic parameter. Each parameter is therefore cloned together
                    // with its constraints.
                    GenericParameterDeclaration gp2 = gp.Clone(serializerTypeDef.Module);
                    serializerTypeDef.GenericParameters.Add(gp2);
                    gp2.Constraints.AddRangeClonedTranslated(gp.Constraints, serializerTypeDef.Module);
                }

                ITypeSignature baseSerializerType = serializationTaskInstance.serializerType;

                // A generic base serializer, such as a base type's nested Base<T>.Serializer, is
                // closed with the context of the target's base type. For example, Derived :
                // Base<int> gets Base<int>.Serializer.
                if (((IGeneric) baseSerializerType).IsGenericDefinition)
                {
                    baseSerializerType = ((IGenericTypeDefinition) baseSerializerType).GetGenericInstance(((IGeneric) targetType.BaseType).GetGenericContext(GenericContextOptions.None));
                }

                // The base serializer is translated into the target's module before it becomes the
                // base type.
                serializerTypeDef.BaseType = targetType.Module.GetType( baseSerializerType.TranslateType( targetType.Module ) );


                if ( !VisibilityHelper.IsVisible( this.serializationTaskInstance.baseSerializerConstructor, serializerTypeDef ) )
                {
                    SerializationMessageSource.Instance.Write(
                        this.serializationTaskInstance.baseSerializerConstructor.GetMethodDefinition(),
                        SeverityType.Error,
                        "SR0011",
                        this.serializationTaskInstance.serializerType, targetType );
                    return null;
                }


                CompilerGeneratedAttributeHelper.AddCompilerGeneratedAttribute(serializerTypeDef);
                this.AddSerializerConstructor(serializerTypeDef);

                // Structs get typed SerializeObject and DeserializeObject overrides. Classes
                // override the field-level methods and also CreateInstance.
                if ( (bool) targetType.BelongsToClassification( TypeClassifications.ValueType ) )
                {
                    this.AddValueTypeSerializeObject( targetType, serializerTypeDef );
                    this.AddValueTypeDeserializeObject( targetType, serializerTypeDef );
                }
                else
                {
                    this.AddSerializeFields(targetType, serializerTypeDef);
                    this.AddDeserializeFields(targetType, serializerTypeDef);
                    this.AddCreateInstanceMethod(serializerTypeDef, constructor);
                }


                // This attribute is what ValidateType reads when another serializable type derives
                // from this target.
                CustomAttributeDeclaration serializerAttributeDecl = new CustomAttributeDeclaration( this.serializationTaskInstance.AspectWeaver.runtimeInitializerCache.SerializerAttributeConstructor );
                targetType.CustomAttributes.Add(serializerAttributeDecl);

                serializerAttributeDecl.ConstructorArguments.Add(
                    new MemberValuePair(MemberKind.Parameter, 0, "type", new SerializedValue(
                    TypeSerializationType.GetInstance(serializerAttributeDecl.Module), serializerTypeDef)));

                return serializerTypeDef;
            }

         

            #endregion

            #region AddSetSerializationField

            /// <summary>
            /// For each persistent field, emits: the instance from the callback, then
            /// reader.GetValue&lt;FieldType&gt;(fieldName, typeName), then stfld. The instance is
            /// pushed first because stfld expects the target object below the value.
            /// </summary>
            private void AddSetSerializationField( TypeDefDeclaration targetType, InstructionWriter writer, ParameterDeclaration argumentsParameter, Action<InstructionWriter> reflectionInstance )
            {
                // The serialize path and the deserialize path pass the same type name along with
                // each field name, so the two must stay in step.
                string targetTypeName = GetAssemblyQualifiedReflectionName( targetType );

                foreach ( FieldDefDeclaration field in this.serializationTaskInstance.persistentFields )
                {
                    IField translatedField = GenericHelper.GetCanonicalGenericInstance( field );

                    reflectionInstance( writer );

                    writer.EmitInstructionParameter( OpCodeNumber.Ldarg, argumentsParameter );
                    writer.EmitInstructionString( OpCodeNumber.Ldstr, field.Name );
                    writer.EmitInstructionString( OpCodeNumber.Ldstr, targetTypeName );
                    
                    // The generic GetValue method is instantiated with the field's type, so it
                    // returns a value of that type for stfld.
                    writer.EmitInstructionMethod(OpCodeNumber.Callvirt,
                                                 ((IGenericMethodDefinition) this.serializationTaskInstance.AspectWeaver.runtimeInitializerCache.ArgumentsReaderGetValue).
                                                     GetGenericInstance(
                                                     new GenericMap(translatedField.Module, (IList<ITypeSignature>) null,
                                                                    new ITypeSignature[] { translatedField.FieldType })));
                    writer.EmitInstructionField(OpCodeNumber.Stfld, GenericHelper.GetCanonicalGenericInstance( field ));
                }
            }

            private static string GetAssemblyQualifiedReflectionName(TypeDefDeclaration targetType)
            {
                // Nested type separators are normalized. For example, "Ns.Outer+Inner" becomes
                // "Ns.Outer.Inner".
                return targetType.GetReflectionName().Replace('+','.');
            }

            #endregion

            #region AddValueTypeDeserializeObject.


            /// <summary>
            /// Overrides DeserializeObject of ValueTypeSerializer&lt;T&gt;. It fills a local T from
            /// the reader and leaves that local on the stack, and the trailing ret returns it.
            /// </summary>
            private void AddValueTypeDeserializeObject( TypeDefDeclaration targetType, TypeDefDeclaration serializerTypeDef )
            {
                InstructionBlock ibStart = CreateOverrideMethod( serializerTypeDef, this.serializationTaskInstance.deserializeObjectMethod,
                                                                     false );
                InstructionSequence isStart = ibStart.AddInstructionSequence();

                // Parameter 0 of DeserializeObject is the arguments reader.
                ParameterDeclaration argumentsParameter = ibStart.MethodBody.Method.Parameters[0];

                using ( InstructionWriter writer = new InstructionWriter() )
                {
                    writer.AttachInstructionSequence( isStart );

                    LocalVariableSymbol valueLocal = ibStart.DefineLocalVariable( GenericHelper.GetCanonicalGenericInstance( (IGenericTypeDefinition) targetType ), "o" );

                    this.AddSetSerializationField( targetType, writer, argumentsParameter,
                                                                         delegate( InstructionWriter w )
                                                                         {
                                                                             // The local's address is loaded, so stfld writes
                                                                             // into the local itself and not into a copy of the
                                                                             // struct.
                                                                             w.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, valueLocal );
                                                                         } );

                    writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, valueLocal );
                    writer.DetachInstructionSequence();
                }
            }

            #endregion

            #region AddValueTypeSerializeObject

            /// <summary>
            /// Overrides SerializeObject of ValueTypeSerializer&lt;T&gt;. Parameter 0 is the value,
            /// and parameter 1 is the arguments writer.
            /// </summary>
            private void AddValueTypeSerializeObject( TypeDefDeclaration targetType, TypeDefDeclaration serializerTypeDef )
            {
                InstructionBlock ibStart = CreateOverrideMethod( serializerTypeDef, this.serializationTaskInstance.serializeObjectMethod,
                                                                     false );
                InstructionSequence isStart = ibStart.AddInstructionSequence();

                ParameterDeclaration argumentsParameter = ibStart.MethodBody.Method.Parameters[1];
                ParameterDeclaration objectParameter = ibStart.MethodBody.Method.Parameters[0];


                using ( InstructionWriter writer = new InstructionWriter() )
                {
                    writer.AttachInstructionSequence( isStart );

                    this.AddGetSerializationField( targetType, writer, argumentsParameter,
                                                                         delegate( InstructionWriter w )
                                                                         {
                                                                             // The struct argument is loaded directly, and ldfld
                                                                             // reads each field from it.
                                                                             w.EmitInstructionParameter( OpCodeNumber.Ldarg, objectParameter );
                                                                         } );

                    writer.DetachInstructionSequence();
                }
            }

            #endregion

            #region AddSerializerConstructor

            /// <summary>
            /// Adds a public parameterless constructor. It chains to baseSerializerConstructor,
            /// instantiated with the generic context of the serializer's base type. When that
            /// constructor is null, the body is only ret.
            /// </summary>
            private void AddSerializerConstructor( TypeDefDeclaration serializerTypeDef )
            {
                MethodDefDeclaration constructor;
                constructor = new MethodDefDeclaration();
                constructor.Attributes = MethodAttributes.Public |
                                         MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;
                constructor.Name = ".ctor";
                constructor.CallingConvention = CallingConvention.HasThis;
                serializerTypeDef.Methods.Add( constructor );
                constructor.ReturnParameter = ParameterDeclaration.CreateReturnParameter( serializerTypeDef.Module.Cache.GetType( typeof (void) ) );

                using ( InstructionWriter writer = new InstructionWriter() )
                {
                    InstructionBlock ib = constructor.MethodBody.CreateInstructionBlock();
                    constructor.MethodBody.RootInstructionBlock = ib;
                    InstructionSequence isStart = ib.AddInstructionSequence();

                    
                    writer.AttachInstructionSequence( isStart );
                    
                    if ( this.serializationTaskInstance.baseSerializerConstructor != null)
                    {
                        writer.EmitInstruction( OpCodeNumber.Ldarg_0);
                      
                        writer.EmitInstructionMethod( OpCodeNumber.Call,
                            ((IGenericMethodDefinition) this.serializationTaskInstance.baseSerializerConstructor.TranslateMethod( serializerTypeDef.Module )).GetGenericInstance(
                                ((IGeneric) serializerTypeDef.BaseType).GetGenericContext( GenericContextOptions.None ) ) );

                    }

                    writer.EmitInstruction( OpCodeNumber.Ret );
                    writer.DetachInstructionSequence();
                }
            }

            #endregion

            #region AddSerializeFields

            /// <summary>
            /// Overrides SerializeObject for reference types. The base method is called first. Then
            /// the object argument is cast to the target type, and each persistent field is
            /// written.
            /// </summary>
            private void AddSerializeFields(TypeDefDeclaration targetType, TypeDefDeclaration serializerTypeDef)
            {
                InstructionBlock ibStart = CreateOverrideMethod(serializerTypeDef, serializationTaskInstance.serializeObjectMethod, true);
                InstructionSequence isStart = ibStart.AddInstructionSequence();

                // Parameter 0 is the object and parameter 2 is the arguments writer.
                ParameterDeclaration argumentsParameter = ibStart.MethodBody.Method.Parameters[2];
                ParameterDeclaration objectParameter = ibStart.MethodBody.Method.Parameters[0];

                using (InstructionWriter writer = new InstructionWriter())
                {
                    writer.AttachInstructionSequence(isStart);

                    LocalVariableSymbol typedLocalSignature = ibStart.DefineLocalVariable(GenericHelper.GetCanonicalGenericInstance((IGenericTypeDefinition) targetType), "o");

                    writer.EmitInstructionParameter( OpCodeNumber.Ldarg, objectParameter );
                    // castclass throws InvalidCastException if the object passed in is not an
                    // instance of the target type.
                    writer.EmitInstructionType( OpCodeNumber.Castclass, typedLocalSignature.LocalVariable.Type );
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, typedLocalSignature );

                    AddGetSerializationField( targetType, writer, argumentsParameter,
                                                                             delegate( InstructionWriter w)
                                                                                 {
                                                                                     w.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, typedLocalSignature );
                                                                                 } );

                    writer.DetachInstructionSequence();
                }
            }

            /// <summary>
            /// For each persistent field, emits writer.SetValue&lt;FieldType&gt;(fieldName, value,
            /// typeName). The stack is built in argument order: writer, name, the field value
            /// loaded through the callback, then the type name.
            /// </summary>
            void AddGetSerializationField(TypeDefDeclaration targetType, InstructionWriter writer, ParameterDeclaration argumentsParameter, Action<InstructionWriter> reflectionInstance)
            {
                string targetTypeName = GetAssemblyQualifiedReflectionName( targetType );


                foreach ( FieldDefDeclaration field in this.serializationTaskInstance.persistentFields )
                {
                    IField translatedField = GenericHelper.GetCanonicalGenericInstance( field );
                    
                    writer.EmitInstructionParameter( OpCodeNumber.Ldarg, argumentsParameter );
                    writer.EmitInstructionString( OpCodeNumber.Ldstr, field.Name );

                    reflectionInstance( writer );
                    writer.EmitInstructionField( OpCodeNumber.Ldfld, translatedField );

                    // Value-typed fields are converted to object before the call, and
                    // reference-typed fields are passed as they are.
                    writer.EmitConvertToObject(translatedField.FieldType);

                    writer.EmitInstructionString( OpCodeNumber.Ldstr, targetTypeName );

                    writer.EmitInstructionMethod( OpCodeNumber.Callvirt,
                        ((IGenericMethodDefinition) this.serializationTaskInstance.AspectWeaver.runtimeInitializerCache.ArgumentsWriterSetValue).GetGenericInstance(
                            new GenericMap(translatedField.Module, (IList<ITypeSignature>) null, new ITypeSignature[] {translatedField.FieldType})) );
                   
                }
            }

            #endregion

            #region AddDeserializeFields

            /// <summary>
            /// Overrides DeserializeFields. The base method runs first and restores the base type's
            /// fields. Then this type's fields are set on the cast object.
            /// </summary>
            private void AddDeserializeFields(TypeDefDeclaration targetType, TypeDefDeclaration serializerTypeDef)
            {
                InstructionBlock ibStart = CreateOverrideMethod(serializerTypeDef, serializationTaskInstance.deserializeObjectMethod, true);
                InstructionSequence isStart = ibStart.AddInstructionSequence();

                // Parameter 0 is the object and parameter 1 is the arguments reader.
                ParameterDeclaration argumentsParameter = ibStart.MethodBody.Method.Parameters[1];
                ParameterDeclaration objectParameter = ibStart.MethodBody.Method.Parameters[0];

                using (InstructionWriter writer = new InstructionWriter())
                {
                    writer.AttachInstructionSequence(isStart);

                    LocalVariableSymbol typedLocalSignature = ibStart.DefineLocalVariable(GenericHelper.GetCanonicalGenericInstance((IGenericTypeDefinition) targetType), "o");

                    writer.EmitInstructionParameter( OpCodeNumber.Ldarg, objectParameter );
                    writer.EmitInstructionType( OpCodeNumber.Castclass, typedLocalSignature.LocalVariable.Type );
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, typedLocalSignature );

                    AddSetSerializationField( targetType, writer, argumentsParameter,
                                                                         delegate( InstructionWriter w )
                                                                         {
                                                                             // The local is a reference, so ldloc is enough for
                                                                             // stfld. No address is needed, unlike the struct
                                                                             // path.
                                                                             w.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, typedLocalSignature );
                                                                         } );

                    writer.DetachInstructionSequence();
                }
            }

            #endregion

            #region AddCreateInstanceMethod

            /// <summary>
            /// Overrides CreateInstance. For a concrete target, it constructs the target through
            /// the generated protected constructor. The nested serializer can call that constructor
            /// because nested types can reach the members of their enclosing type.
            /// </summary>
            private void AddCreateInstanceMethod(TypeDefDeclaration serializerTypeDef, MethodDefDeclaration constructor)
            {
                InstructionBlock ibStart = CreateOverrideMethod(serializerTypeDef,
                                                                new GenericMethodReference( this.serializationTaskInstance.AspectWeaver.runtimeInitializerCache.CreateInstanceMethod, GenericMap.Empty ),
                                                                false);

                using (InstructionWriter writer = new InstructionWriter())
                {
                    InstructionSequence isStart = ibStart.AddInstructionSequence();
                    writer.AttachInstructionSequence(isStart);

                    // An abstract target cannot be instantiated, so the override throws
                    // InvalidOperationException instead.
                    if ( constructor.DeclaringType.IsAbstract )
                    {
                        writer.EmitInstructionMethod(OpCodeNumber.Newobj, this.serializationTaskInstance.AspectWeaver.runtimeInitializerCache.InvalidOperationConstructor);
                        writer.EmitInstruction(OpCodeNumber.Throw);
                        writer.EmitInstruction(OpCodeNumber.Ldnull);
                    }
                    else
                    {
                        // null is passed as the PortableFormatterConstructorContext argument, and
                        // the new object is returned by the trailing ret.
                        writer.EmitInstruction(OpCodeNumber.Ldnull);
                        writer.EmitInstructionMethod(OpCodeNumber.Newobj, GenericHelper.GetCanonicalGenericInstance( (IGenericMethodDefinition) constructor ));
                    }
                    writer.DetachInstructionSequence();
                }
            }

            #endregion

            /// <summary>
            /// Declares an override with the base method's name and access, and with its return and
            /// parameter types mapped through the serializer's generic context. It returns an empty
            /// block for the caller's body, placed after the optional base call and before a final
            /// ret.
            /// </summary>
            private static InstructionBlock CreateOverrideMethod( TypeDefDeclaration serializerTypeDef, GenericMethodReference baseMethod,
                                                          bool callBaseMethodFirst )
            {
                MethodDefDeclaration overrideMethod = new MethodDefDeclaration();
                overrideMethod.Name = baseMethod.Method.Name;
                // No NewSlot flag is set, so the method overrides the base virtual method and does
                // not hide it.
                overrideMethod.Attributes = MethodAttributes.Virtual | (baseMethod.Method.Attributes & MethodAttributes.MemberAccessMask);
                overrideMethod.CallingConvention = CallingConvention.HasThis;
                serializerTypeDef.Methods.Add( overrideMethod );
                IMethod baseMethodInstance = baseMethod.GetInstance( serializerTypeDef );


                // Generic types are mapped. For example, DeserializeObject returning T in
                // ValueTypeSerializer<Pair<A,B>> gets the return type Pair<A,B>.
                overrideMethod.ReturnParameter = baseMethod.Method.ReturnParameter.Clone(serializerTypeDef.Module,
                    baseMethodInstance.ReturnType.MapGenericArguments( ( (IGeneric) baseMethodInstance ).GetGenericContext( GenericContextOptions.None ) ) );
                foreach ( ParameterDeclaration basedParam in baseMethod.Method.Parameters )
                    overrideMethod.Parameters.Add( basedParam.Clone( overrideMethod.Module, baseMethodInstance.GetParameterType(basedParam.Ordinal).MapGenericArguments( ((IGeneric)((IMethod)baseMethodInstance)).GetGenericContext( GenericContextOptions.None ) ) ) );

                overrideMethod.MethodBody.RootInstructionBlock = overrideMethod.MethodBody.CreateInstructionBlock();

                using ( InstructionWriter writer = new InstructionWriter() )
                {
                    // An abstract base method has no body to call, so the base call is skipped for
                    // it.
                    if ( callBaseMethodFirst && !baseMethod.Method.IsAbstract )
                    {
                        InstructionBlock baseMethodInvokationBlock = overrideMethod.MethodBody.RootInstructionBlock.AddChildBlock();
                        InstructionSequence baseMethodInvokationSequence = baseMethodInvokationBlock.AddInstructionSequence();
                        writer.AttachInstructionSequence( baseMethodInvokationSequence );


                        writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                        foreach ( ParameterDeclaration param in overrideMethod.Parameters )
                            writer.EmitInstructionParameter( OpCodeNumber.Ldarg, param );

                        // This is a non-virtual call that passes this and every parameter
                        // unchanged to the base implementation.
                        writer.EmitInstructionMethod( OpCodeNumber.Call, baseMethodInstance );

                        writer.DetachInstructionSequence();
                    }

                    // Child blocks are laid out in the order they are added, so code emitted into
                    // returnBlock runs after the base call and then falls through to the ret
                    // below.
                    InstructionBlock returnBlock = overrideMethod.MethodBody.RootInstructionBlock.AddChildBlock();

                    InstructionBlock mainInstructionBlock =
                        overrideMethod.MethodBody.RootInstructionBlock.AddChildBlock();

                    InstructionSequence returnSequence = mainInstructionBlock.AddInstructionSequence();
                    writer.AttachInstructionSequence( returnSequence );
                    writer.EmitInstruction( OpCodeNumber.Ret );
                    writer.DetachInstructionSequence();


                    return returnBlock;
                }
            }

            /// <summary>
            /// Adds a protected (PortableFormatterConstructorContext) constructor to the target.
            /// Its body only chains to baseConstructor, so filling the fields is left to
            /// DeserializeFields.
            /// </summary>
            private MethodDefDeclaration AddReferenceTypeConstructor( TypeDefDeclaration targetType )
            {
                MethodDefDeclaration constructor;
                constructor = new MethodDefDeclaration();
                constructor.Attributes = MethodAttributes.Family |
                                         MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;
                constructor.Name = ".ctor";
                constructor.CallingConvention = CallingConvention.HasThis;
                targetType.Methods.Add( constructor );
                constructor.ReturnParameter = ParameterDeclaration.CreateReturnParameter( targetType.Module.Cache.GetType( typeof (void) ) );
                constructor.Parameters.Add( new ParameterDeclaration( 0, "context", this.serializationTaskInstance.AspectWeaver.runtimeInitializerCache.ConstructorSignature.ParameterTypes[0] ) );

                CompilerGeneratedAttributeHelper.AddCompilerGeneratedAttribute(constructor);

                InstructionBlock ib = constructor.MethodBody.CreateInstructionBlock();
                constructor.MethodBody.RootInstructionBlock = ib;
                InstructionSequence isStart = ib.AddInstructionSequence();
                using ( InstructionWriter writer = new InstructionWriter() )
                {
                    writer.AttachInstructionSequence( isStart );

                    if ( this.serializationTaskInstance.baseConstructor != null )
                    {
                        writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                        // The context is forwarded only when the base constructor takes
                        // parameters, that is, when it is a base serialization constructor.
                        // Parameterless base constructors receive none.
                        if ( this.serializationTaskInstance.baseConstructor.ParameterCount > 0 )
                            writer.EmitInstruction( OpCodeNumber.Ldarg_1 );

                        // The base constructor is translated into the target module and closed
                        // with the base type's generic context. For example, Derived : Base<int>
                        // calls Base<int>::.ctor.
                        writer.EmitInstructionMethod( OpCodeNumber.Call,
                            ((IGenericMethodDefinition) this.serializationTaskInstance.baseConstructor.TranslateMethod( targetType.Module )).GetGenericInstance(
                                ((IGeneric) targetType.BaseType).GetGenericContext( GenericContextOptions.None ) ) );

                    }

                    writer.EmitInstruction( OpCodeNumber.Ret );
                    writer.DetachInstructionSequence();
                }

                return constructor;
            }
        }

        #endregion
    }

    #endregion
}
