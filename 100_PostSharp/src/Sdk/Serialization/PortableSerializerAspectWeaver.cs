/*
 * Weaves portable serialization support into classes and structs of the module being built. For
 * each target, ValidateImpl picks a base serializer and a base constructor from the target's base
 * type, collects the instance fields to persist, and stores them on the aspect weaver instance.
 * Implement then uses that state to add a nested public Serializer type whose overrides write and
 * read every collected field by name and scope. For classes it also adds a deserializing
 * constructor and a CreateInstance override. The target is tagged with SerializerAttribute, one
 * Activator type per weaver is added and registered on the assembly, and the target is reported to
 * the plug-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.SerializationTypes;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Extensibility;
using PostSharp.Serialization;
using IActivator = PostSharp.Serialization.IActivator;
using PSerializableAttribute = PostSharp.Serialization.PSerializableAttribute;

namespace PostSharp.Sdk.Serialization
{
    internal sealed class PortableSerializerAspectWeaver : TypeLevelAspectWeaver
    {
        /// <summary>
        /// Default aspect configuration shared by all weavers of this kind and handed to the base
        /// constructor.
        /// </summary>
        private readonly static PostSharp.Aspects.Configuration.AspectConfigurationAttribute defaultConfiguration =
            new PostSharp.Aspects.Configuration.AspectConfigurationAttribute();

        /// <summary>
        /// Single structural transformation shared by all aspect instances of this weaver; each
        /// instance wraps it in its own TransformationInstance.
        /// </summary>
        private Transformation transformation;
        /// <summary>
        /// Module-level type and method references, obtained once per module through the module
        /// cache in Initialize.
        /// </summary>
        private Assets assets;
        /// <summary>
        /// Plug-in that receives each target type after its serializer has been generated.
        /// </summary>
        private PortableSerializerPlugIn plugIn;
        /// <summary>
        /// Activator type generated for the module; stays null until the first successful Implement
        /// creates it, and later targets reuse it.
        /// </summary>
        private TypeDefDeclaration activatorType;

        /// <summary>
        /// Accepts only classes and structs as targets. The generated code never uses a runtime
        /// aspect instance or reflection object, so neither is requested.
        /// </summary>
        public PortableSerializerAspectWeaver()
            : base(defaultConfiguration, MulticastTargets.Class | MulticastTargets.Struct)
        {
            this.RequiresRuntimeInstance = false;
            this.RequiresRuntimeReflectionObject = false;
        }

        protected override void Initialize()
        {
            this.transformation = new Transformation(this);
            // Module.Cache.GetItem builds Assets on the first request and returns the cached
            // object afterwards, so every reference is resolved once per module.
            this.assets = this.Module.Cache.GetItem(() => new Assets(this.Module));
            // The serializer locator factory service is required (true) and is cast to the
            // concrete plug-in; any other implementation would make the cast throw
            // InvalidCastException.
            this.plugIn = (PortableSerializerPlugIn)this.AspectWeaverTask.Project.Tasks.GetService<IBuildTimeSerializerLocatorFactory>(true);
            this.CanTargetAspects = true;
        }


        /// <summary>
        /// Holds the references to framework and serialization-library types and members that the
        /// emitted code calls or derives from, resolved against one module.
        /// </summary>
        private sealed class Assets
        {
            public readonly INamedType ObjectType;
            public readonly IMethod ObjectConstructor;
            public readonly INamedType ValueTypeType;

            public readonly INamedType MarshalByRefObjectType;
            public readonly IMethod MarshalByRefObjectConstructor;

            public readonly INamedType AttributeType;
            public readonly IMethod AttributeConstructor;

            public readonly MethodSignature PortableFormatterConstructorSignature;
            public readonly INamedType PNonSerializedAttributeType;
            public readonly INamedType ReferenceTypeSerializerType;
            public readonly IMethod ReferenceTypeSerializerConstructor;
            public readonly INamedType ValueTypeSerializerType;
            public readonly IMethod ValueTypeSerializerConstructor;
            public readonly INamedType PSerializerAttributeType;
            public readonly IMethod PSerializerAttributeConstructor;
            public readonly INamedType PSerializableAttributeType;
            public readonly IMethod ReferenceTypeSerializerSerializeMethod;
            public readonly IMethod ReferenceTypeSerializerDeserializeMethod;
            public readonly IMethod ValueTypeSerializerSerializeMethod;
            public readonly IMethod ValueTypeSerializerDeserializeMethod;
            public readonly IMethod ArgumentsWriterSetValueMethod;
            public readonly IMethod ArgumentsReaderGetValueMethod;
            public readonly MethodDefDeclaration ReferenceTypeSerializerCreateInstanceMethod;
            public readonly IMethod InvalidOperationExceptionConstructor;

            public Assets( ModuleDeclaration module )
            {
                // Object, Attribute and MarshalByRefObject each get their parameterless
                // constructor resolved, because ValidateImpl uses it directly as the base
                // constructor when the target derives from one of them.
                this.ObjectType = (INamedType)module.FindType( typeof(object), BindingOptions.DisallowIntrinsicSubstitution );
                this.ObjectConstructor = module.FindMethod( this.ObjectType, ".ctor", 0 );

                this.ValueTypeType = (INamedType)module.FindType( typeof(System.ValueType) );

                // This lookup does not throw when the type cannot be found; the constructor is
                // then left null, and ValidateImpl tests the type for null before comparing
                // against it.
                this.MarshalByRefObjectType = (INamedType)module.FindType( typeof(MarshalByRefObject), BindingOptions.DontThrowException );
                if ( this.MarshalByRefObjectType != null )
                {
                    this.MarshalByRefObjectConstructor = module.FindMethod( this.MarshalByRefObjectType, ".ctor", 0 );
                }

                this.AttributeType = (INamedType)module.FindType( typeof(Attribute) );
                this.AttributeConstructor = module.FindMethod( this.AttributeType, ".ctor", 0 );

                // Signature of the deserializing constructor: an instance method returning void
                // with one PortableFormatterConstructorContext parameter and no generic
                // parameters. It is used both to find such a constructor on a base type and to
                // reject targets that already declare one.
                this.PortableFormatterConstructorSignature = new MethodSignature( module, CallingConvention.HasThis, module.Cache.GetType( typeof(void) ),
                    new IType[] { (IType)module.FindType( typeof(PortableFormatterConstructorContext) ) }, 0 );

                this.PNonSerializedAttributeType = (INamedType)module.FindType( typeof(PNonSerializedAttribute) );
                this.ReferenceTypeSerializerType = (INamedType)module.FindType( typeof(ReferenceTypeSerializer) );
                this.ReferenceTypeSerializerConstructor = module.FindMethod( this.ReferenceTypeSerializerType, ".ctor", 0 );
                // CreateInstance is taken as a declaration from the type definition, because
                // CreateCreateInstanceMethod uses it as the template for the override it adds.
                this.ReferenceTypeSerializerCreateInstanceMethod = this.ReferenceTypeSerializerType.GetTypeDefinition( BindingOptions.Default ).Methods
                    .GetOneByName( "CreateInstance" );
                // The open generic ValueTypeSerializer<> definition; ValidateImpl instantiates it
                // and its constructor with the target struct.
                this.ValueTypeSerializerType = (INamedType)module.FindType( typeof(ValueTypeSerializer<>) );
                this.ValueTypeSerializerConstructor = module.FindMethod( this.ValueTypeSerializerType, ".ctor", 0 );

                this.PSerializableAttributeType = (INamedType)module.FindType( typeof(PSerializableAttribute) );
                this.PSerializerAttributeType = (INamedType)module.FindType( typeof(PostSharp.Serialization.SerializerAttribute) );
                // The one-argument constructor of SerializerAttribute, later used to tag each
                // target with its generated serializer type.
                this.PSerializerAttributeConstructor = module.FindMethod( this.PSerializerAttributeType, ".ctor", 1 );

                // Serialization methods
                this.ReferenceTypeSerializerSerializeMethod = module.FindMethod( this.ReferenceTypeSerializerType,
                    "SerializeObject" );
                // Reference types override SerializeObject and DeserializeFields, while value
                // types override SerializeObject and DeserializeObject; the emitters pick the pair
                // matching the target kind.
                this.ReferenceTypeSerializerDeserializeMethod = module.FindMethod( this.ReferenceTypeSerializerType,
                    "DeserializeFields" );

                this.ValueTypeSerializerSerializeMethod = module.FindMethod( this.ValueTypeSerializerType,
                    "SerializeObject" );
                this.ValueTypeSerializerDeserializeMethod = module.FindMethod( this.ValueTypeSerializerType,
                    "DeserializeObject" );

                // SetValue and GetValue are taken by reflection from the interfaces as generic
                // definitions; the field emitters instantiate them with each field's type.
                this.ArgumentsWriterSetValueMethod = module.FindMethod(
                    typeof(IArgumentsWriter).GetMethod( "SetValue" ),
                    BindingOptions.RequireGenericDefinition );
                this.ArgumentsReaderGetValueMethod = module.FindMethod(
                    typeof(IArgumentsReader).GetMethod( "GetValue" ),
                    BindingOptions.RequireGenericDefinition );

                // Parameterless InvalidOperationException constructor, used by the generated
                // CreateInstance when the target class is abstract.
                this.InvalidOperationExceptionConstructor = module.FindMethod( typeof(InvalidOperationException).GetConstructor( Type.EmptyTypes ),
                    BindingOptions.Default );
            }
        }

        /// <summary>
        /// Creates one AspectWeaverInstance per aspect instance; that object carries the per-target
        /// state filled by ValidateImpl.
        /// </summary>
        protected override PostSharp.Sdk.AspectWeaver.AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            return new AspectWeaverInstance( this, aspectInstanceInfo );
        }

        /// <summary>
        /// Per-target state: the resolved base constructor, the base serializer type, its
        /// constructor, the methods to override, and the list of fields to persist. ValidateImpl
        /// fills these and the emitters in TransformationInstance read them, so ValidateImpl must
        /// succeed before any emitter runs.
        /// </summary>
        private class AspectWeaverInstance : TypeLevelAspectWeaverInstance
        {
            private readonly PortableSerializerAspectWeaver parent;
            private readonly TypeDefDeclaration targetType;
            /// <summary>
            /// Base constructor called by the deserializing constructor; null for structs and for
            /// types with no base type, in which case no base call is emitted.
            /// </summary>
            private IMethod baseConstructor;
            /// <summary>
            /// Type the generated Serializer derives from: ReferenceTypeSerializer by default,
            /// ValueTypeSerializer&lt;T&gt; for structs, or the serializer found for the base type.
            /// </summary>
            private ITypeSignature baseSerializerType;
            private IMethod baseSerializerConstructor;
            /// <summary>
            /// Serialize and deserialize methods of the base serializer, already mapped to the
            /// right generic context, used as templates for the overrides.
            /// </summary>
            private GenericMethodReference baseSerializeMethod;
            private GenericMethodReference baseDeserializeMethod;

            /// <summary>
            /// Instance fields in declaration order that the serializer writes and reads; rebuilt
            /// on each ValidateImpl call.
            /// </summary>
            private List<FieldDefDeclaration> serializableFields;

            public AspectWeaverInstance( PortableSerializerAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo )
                : base( aspectWeaver, aspectInstanceInfo )
            {
                this.parent = aspectWeaver;
                // The cast relies on the aspect targeting only classes and structs, which are type
                // definitions.
                this.targetType = (TypeDefDeclaration)this.TargetElement;
            }

            /// <summary>
            /// Skips any target whose module is not the module being built by the project;
            /// otherwise defers to base validation. The serialization-specific checks happen later,
            /// in ValidateImpl.
            /// </summary>
            public override bool Validate()
            {
                if ( this.TargetElement.Module != this.AspectWeaver.AspectInfrastructureTask.Project.Module )
                {
                    return false;
                }
                else
                {
                    return base.Validate();
                }
            }

            public override void ProvideAspectTransformations( AspectWeaverTransformationAdder adder )
            {
                // Registers one structural transformation on the target type; its Implement does
                // the actual weaving.
                adder.Add( this.TargetElement, new TransformationInstance( this.parent.transformation, this ) );
            }


            /// <summary>
            /// Checks that the target can get a generated serializer and records what the emitters
            /// need. Every failure writes an error through SerializationMessageSource and returns
            /// false, which makes Implement stop. It is called from Implement rather than from
            /// Validate, so these errors surface during transformation.
            /// </summary>
            private bool ValidateImpl()
            {


                // Interfaces are rejected before anything else is resolved.
                if ( this.targetType.IsInterface() )
                {
                    SerializationMessageSource.Instance.Write(
                        this.targetType,
                        SeverityType.Error,
                        "SR0001",
                        this.targetType );
                    return false;
                }



                // By default, using the parent's serializer.
                this.baseSerializeMethod = new GenericMethodReference(
                    this.parent.assets.ReferenceTypeSerializerSerializeMethod.GetMethodDefinition(), GenericMap.Empty );
                this.baseDeserializeMethod = new GenericMethodReference(
                    this.parent.assets.ReferenceTypeSerializerDeserializeMethod.GetMethodDefinition(), GenericMap.Empty );
                // These defaults stay in force for classes deriving directly from Object,
                // Attribute or MarshalByRefObject, and for types with no base type.
                this.baseSerializerType = this.parent.assets.ReferenceTypeSerializerType;
                this.baseSerializerConstructor = this.parent.assets.ReferenceTypeSerializerConstructor;

                // Check the base type.
                if ( this.targetType.BaseType == null )
                {
                    // No base type, so the deserializing constructor makes no base call.
                    this.baseConstructor = null;
                }
                else if ( this.targetType.BaseType.Equals( this.parent.assets.ValueTypeType ) )
                {
                    // Structs get no deserializing constructor, so no base constructor is needed.
                    // The serializer becomes ValueTypeSerializer<T> with T bound to the struct's
                    // canonical generic instance; for a struct Point this gives
                    // ValueTypeSerializer<Point> and its SerializeObject and DeserializeObject.
                    this.baseConstructor = null;
                    GenericMap genericMap = new GenericMap( this.AspectWeaver.Module,
                        new ITypeSignature[] { this.targetType.GetCanonicalGenericInstance() }, null );
                    this.baseSerializerType = ( (IGenericTypeDefinition)this.parent.assets.ValueTypeSerializerType ).GetGenericInstance( genericMap );
                    this.baseSerializerConstructor = ( (IGenericMethodDefinition)this.parent.assets.ValueTypeSerializerConstructor ).GetGenericInstance( genericMap );
                    this.baseSerializeMethod = new GenericMethodReference(
                        this.parent.assets.ValueTypeSerializerSerializeMethod.GetMethodDefinition(), genericMap );
                    this.baseDeserializeMethod = new GenericMethodReference(
                        this.parent.assets.ValueTypeSerializerDeserializeMethod.GetMethodDefinition(), genericMap );
                }
                else if ( this.targetType.BaseType.Equals( this.parent.assets.ObjectType ) )
                {


                    // For these well-known bases the parameterless constructor is used and the
                    // default ReferenceTypeSerializer stays the base serializer.
                    this.baseConstructor = this.parent.assets.ObjectConstructor;
                }
                else if ( this.targetType.BaseType.Equals( this.parent.assets.AttributeType ) )
                {
                    this.baseConstructor = this.parent.assets.AttributeConstructor;
                }
                else if ( this.parent.assets.MarshalByRefObjectType != null
                          && this.targetType.BaseType.Equals( this.parent.assets.MarshalByRefObjectType ) )
                {

                    this.baseConstructor = this.parent.assets.MarshalByRefObjectConstructor;
                }
                else
                {
                    // Get the base constructor using overload resolution.
                    TypeDefDeclaration baseType = this.targetType.BaseTypeDef;

                    // Check if there is a custom serializer.
                    CustomAttributeDeclaration serializerAttribute = baseType.CustomAttributes.GetOneByType( this.parent.assets.PSerializerAttributeType );

                    // A SerializerAttribute on the base type names its serializer in its first
                    // constructor argument; that type becomes the base of the generated
                    // serializer.
                    if ( serializerAttribute != null )
                    {
                        this.baseSerializerType = (ITypeSignature)serializerAttribute.ConstructorArguments[0].Value.Value;
                    }
                    else
                    {
                        // Check if the parent type has a nested serializer.
                        TypeDefDeclaration baseTypeDefSerializer = baseType.Types.GetByName( "Serializer" );

                        // Without the attribute, a nested type named Serializer in the base type
                        // is used, which matches the shape of the nested type this weaver
                        // generates.
                        if ( baseTypeDefSerializer != null )
                        {
                            this.baseSerializerType = baseTypeDefSerializer;
                        }
                        else
                        {
                            // No custom serializer. Check if the parent type is serializable.
                            CustomAttributeDeclaration pSerializableAttribute = baseType.CustomAttributes.GetOneByType( this.parent.assets.PSerializableAttributeType );
                            // With no serializer found, the base is rejected: SR0006 when the base
                            // type lacks PSerializableAttribute, SR0007 when it has one. Either
                            // way ValidateImpl stops here.
                            if ( pSerializableAttribute == null )
                            {
                                // The parent type is not serializable.
                                SerializationMessageSource.Instance.Write(
                                    this.targetType,
                                    SeverityType.Error,
                                    "SR0006",
                                    this.targetType );

                                return false;
                            }
                            else
                            {
                                SerializationMessageSource.Instance.Write(
                                    this.targetType,
                                    SeverityType.Error,
                                    "SR0007",
                                    this.targetType );

                                return false;
                            }
                        }
                    }

                    // Looks in the base type for its own deserializing constructor, with the
                    // PortableFormatterConstructorContext signature translated into the base
                    // type's module so it matches there.
                    this.baseConstructor = baseType.Methods.GetMethod(
                        ".ctor",
                        this.parent.assets.PortableFormatterConstructorSignature.Translate( baseType.Module ),
                        BindingOptions.DontThrowException );

                    // The serializer type can only be null here when the attribute argument held
                    // null; then the default ReferenceTypeSerializer is used, and if the base has
                    // no deserializing constructor its parameterless one is tried instead.
                    if ( this.baseSerializerType == null )
                    {
                        this.baseSerializerType = this.parent.assets.ReferenceTypeSerializerType;

                        if ( this.baseConstructor == null )
                        {
                            // Use the default constructor of the base type.
                            this.baseConstructor = baseType.Methods.GetMethod( ".ctor", BindingOptions.DontThrowException,
                                m => m.ParameterCount == 0 );
                        }
                    }

                    // Neither a deserializing constructor nor a usable parameterless fallback was
                    // found, so SR0002 is reported.
                    if ( this.baseConstructor == null )
                    {
                        // The parent type is not serializable.
                        SerializationMessageSource.Instance.Write(
                            this.targetType,
                            SeverityType.Error,
                            "SR0002",
                            this.targetType );

                        return false;
                    }


                    // The generated constructor is declared in the target type and calls this base
                    // constructor, so the base constructor must be accessible from the target.
                    if ( !VisibilityHelper.IsVisible( this.baseConstructor, this.targetType ) )
                    {
                        SerializationMessageSource.Instance.Write(
                            this.targetType,
                            SeverityType.Error,
                            "SR0003",
                            this.targetType,
                            this.baseConstructor );

                        return false;
                    }


                    // Check the base serializer.
                    if ( this.baseSerializerType != null )
                    {
                        // A custom serializer must derive from ReferenceTypeSerializer, because
                        // the generated overrides replace its SerializeObject and
                        // DeserializeFields.
                        if ( !this.baseSerializerType.TranslateType( this.AspectWeaver.Module ).IsAssignableTo(
                            this.parent.assets.ReferenceTypeSerializerType ) )
                        {
                            SerializationMessageSource.Instance.Write(
                                baseType,
                                SeverityType.Error,
                                "SR0008",
                                baseType,
                                this.baseSerializerType );

                            return false;
                        }

                        TypeDefDeclaration baseSerializerTypeDef =
                            this.baseSerializerType.GetTypeDefinition();

                        // Check that the serializer is visible.
                        if ( !VisibilityHelper.IsVisible( baseSerializerTypeDef, this.targetType ) )
                        {
                            SerializationMessageSource.Instance.Write(
                                this.targetType,
                                SeverityType.Error,
                                "SR0009",
                                this.targetType,
                                this.baseSerializerType );

                            return false;
                        }

                        // Check that the serializer is not sealed.
                        if ( baseSerializerTypeDef.IsSealed )
                        {
                            SerializationMessageSource.Instance.Write(
                                baseSerializerTypeDef,
                                SeverityType.Error,
                                "SR0013",
                                baseSerializerTypeDef,
                                this.targetType );

                            return false;
                        }

                        // Get the constructor for the serializer.
                        this.baseSerializerConstructor = baseSerializerTypeDef.Methods.GetMethod(
                            ".ctor",
                            BindingOptions.DontThrowException, method => method.ParameterCount == 0 );
                        // The generated serializer constructor calls this parameterless
                        // constructor, so its absence is reported with SR0010.
                        if ( this.baseSerializerConstructor == null )
                        {
                            SerializationMessageSource.Instance.Write(
                                baseType,
                                SeverityType.Error,
                                "SR0010",
                                baseType,
                                this.baseSerializerType );

                            return false;
                        }

                        // Maps the generic parameters of the base serializer to the arguments the
                        // target passes to its base type, so the overrides and base calls use the
                        // right instantiation.
                        GenericMap genericMap = this.targetType.BaseType.GetGenericContext();
                        this.baseSerializeMethod = baseSerializerTypeDef.FindMethod( this.parent.assets.ReferenceTypeSerializerSerializeMethod ).Apply( genericMap );
                        this.baseDeserializeMethod = baseSerializerTypeDef.FindMethod( this.parent.assets.ReferenceTypeSerializerDeserializeMethod ).Apply( genericMap );

                        // Sealed serialize or deserialize methods cannot be overridden by the
                        // generated serializer, so each is checked and reported with SR0012.
                        if ( this.baseSerializeMethod.Method.IsSealed )
                        {
                            SerializationMessageSource.Instance.Write(
                                this.baseSerializeMethod.Method,
                                SeverityType.Error,
                                "SR0012",
                                this.baseSerializeMethod.Method,
                                this.targetType );

                            return false;
                        }

                        if ( this.baseDeserializeMethod.Method.IsSealed )
                        {
                            SerializationMessageSource.Instance.Write(
                                this.baseDeserializeMethod.Method,
                                SeverityType.Error,
                                "SR0012",
                                this.baseDeserializeMethod.Method,
                                this.targetType );

                            return false;
                        }
                    }
                }

                // Determine the list of fields.

                this.serializableFields = new List<FieldDefDeclaration>( this.targetType.Fields.Count );
                // Fields are checked in this order: static fields and fields marked with
                // PNonSerializedAttribute are skipped, delegate-typed fields are skipped only when
                // the delegate test gives a definite true, and any remaining readonly field is an
                // error because the deserializer assigns fields with stfld. So a static readonly
                // field is simply skipped.
                foreach ( FieldDefDeclaration field in this.targetType.Fields )
                {
                    if ( field.IsStatic )
                        continue;

                    if ( field.CustomAttributes.Contains( this.parent.assets.PNonSerializedAttributeType ) )
                        continue;

                    NullableBool isDelegate = field.FieldType.IsDelegate();
                    if ( isDelegate == true )
                        continue;

                    if ( field.IsReadOnly )
                    {
                        SerializationMessageSource.Instance.Write(
                            this.targetType,
                            SeverityType.Error,
                            "SR0004",
                            this.targetType,
                            field );
                        return false;
                    }

                    this.serializableFields.Add( field );
                }



                // A target that already declares a constructor with the deserializing signature
                // would clash with the one Implement adds, so it is rejected with SR0005.
                if ( this.targetType.Methods.GetMethod( ".ctor", this.parent.assets.PortableFormatterConstructorSignature, BindingOptions.DontThrowException ) != null )
                {
                    SerializationMessageSource.Instance.Write(
                        this.targetType,
                        SeverityType.Error,
                        "SR0005",
                        this.targetType );
                    return false;
                }

                // The generated nested type is always named Serializer, so an existing nested type
                // of that name is rejected with SR0016.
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
            /// Performs the weaving for one aspect instance, in the order validation, deserializing
            /// constructor, serializer type, visibility widening, activator, plug-in registration.
            /// </summary>
            private sealed class TransformationInstance : StructuralTransformationInstance
            {
                private readonly AspectWeaverInstance parent;

                public TransformationInstance( Transformation parent, AspectWeaverInstance aspectWeaverInstance )
                    : base( parent, aspectWeaverInstance )
                {
                    this.parent = aspectWeaverInstance;
                }

                public override void Implement( TransformationContext context )
                {
                    TypeDefDeclaration targetType = (TypeDefDeclaration)context.TargetElement;

                    // All per-target state comes from this call; if it fails, nothing has been
                    // added to the target yet and weaving stops.
                    if ( !this.parent.ValidateImpl() )
                    {
                        return;
                    }

                    MethodDefDeclaration deserializingConstructor;
                    // Only classes get a deserializing constructor; structs are rebuilt from a
                    // default value in the generated DeserializeObject.
                    if ( !targetType.IsValueType() )
                    {
                        deserializingConstructor = this.CreateDeserializingConstructor( targetType );
                    }
                    else
                    {
                        deserializingConstructor = null;
                    }

                    // Create the serializer type.
                    TypeDefDeclaration serializerType = this.CreateSerializerType( targetType, deserializingConstructor );
                    // A null result means the base serializer constructor is not visible from the
                    // new type; the error has already been reported.
                    if ( serializerType == null )
                    {
                        return;
                    }

                    // Types enclosing the serializer may be less visible than the serializer
                    // itself; this call widens them.
                    this.FixVisibility( serializerType );

                    this.CreateActivatorType();
                    // Reports the runtime Type of the target to the plug-in once its serializer
                    // exists.
                    this.parent.parent.plugIn.AddSerializableType( targetType.GetSystemType( null, null ) );
                }

                /// <summary>
                /// Creates, once per weaver, a public sealed type implementing IActivator whose
                /// CreateInstance(Type, ActivatorSecurityToken) returns null when the token is null
                /// and otherwise returns Activator.CreateInstance(type). A public default
                /// constructor is added, and an assembly-level ActivatorTypeAttribute records the
                /// type.
                /// </summary>
                private void CreateActivatorType()
                {
                    if ( this.parent.parent.activatorType != null )
                        return;

                    ModuleDeclaration module = this.parent.parent.Module;

                    TypeDefDeclaration activatorType = new TypeDefDeclaration
                                                           {
                                                               Name = ImplementationNameGenerator.GetImplementationTypeName( module, "Activator" ),
                                                               Attributes = TypeAttributes.Public | TypeAttributes.Sealed
                                                           };

                    // Stored as soon as the type object exists, so any later target sees a
                    // non-null activator and returns early.
                    this.parent.parent.activatorType = activatorType;
                    module.Types.Add( activatorType );

                    activatorType.BaseType = (IType)module.Cache.GetType( typeof(object), BindingOptions.DisallowIntrinsicSubstitution );
                    activatorType.InterfaceImplementations.Add( module.Cache.GetType( typeof(IActivator) ) );


                    CompilerGeneratedAttributeHelper.AddCompilerGeneratedAttribute( activatorType );

                    // FamANDAssem (2) OR Family (4) equals 6, the Public access value; Virtual
                    // without NewSlot lets the method implement the interface member.
                    MethodDefDeclaration createInstanceMethod =
                        new MethodDefDeclaration
                            {
                                Name = "CreateInstance",
                                Attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual,
                                CallingConvention = CallingConvention.HasThis
                            };

                    activatorType.Methods.Add( createInstanceMethod );

                    createInstanceMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter( module.Cache.GetType( typeof(object) ) );
                    // Parameter ordinals 0 and 1 become IL arguments 1 and 2, because argument 0
                    // is this.
                    createInstanceMethod.Parameters.Add( new ParameterDeclaration( 0, "type", module.Cache.GetType( typeof(Type) ) ) );

                    createInstanceMethod.Parameters.Add( new ParameterDeclaration( 1, "securityToken",
                        module.Cache.GetType( typeof(ActivatorSecurityToken) ) ) );

                    CompilerGeneratedAttributeHelper.AddCompilerGeneratedAttribute( createInstanceMethod );

                    createInstanceMethod.MethodBody.RootInstructionBlock = createInstanceMethod.MethodBody.CreateInstructionBlock();
                    InstructionSequence createInstanceNullSequence =
                        createInstanceMethod.MethodBody.RootInstructionBlock.AddInstructionSequence();
                    InstructionSequence createInstanceSequence = createInstanceMethod.MethodBody.RootInstructionBlock.AddInstructionSequence();

                    using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                    {
                        writer.AttachInstructionSequence( createInstanceNullSequence );

                        writer.EmitInstruction( OpCodeNumber.Ldarg_2 ); // securityToken

                        // Branches to the creating sequence when the token is non-null; a null
                        // token falls through to return null.
                        writer.EmitBranchingInstruction( OpCodeNumber.Brtrue, createInstanceSequence );
                        writer.EmitInstruction( OpCodeNumber.Ldnull );
                        writer.EmitInstruction( OpCodeNumber.Ret );
                        writer.DetachInstructionSequence();

                        writer.AttachInstructionSequence( createInstanceSequence );
                        writer.EmitInstruction( OpCodeNumber.Ldarg_1 );
                        ITypeSignature typeType = module.Cache.GetType( typeof(Type) );
                        // Activator.CreateInstance(Type) is looked up once per module through the
                        // cache, matching the overload whose single parameter is System.Type.
                        writer.EmitInstructionMethod( OpCodeNumber.Call,
                            module.Cache.GetItem(
                                () => module.FindMethod( (INamedType)module.FindType( typeof(Activator) ), "CreateInstance",
                                    m => m.Parameters.Count == 1 && m.Parameters[0].ParameterType.Equals( typeType ) ) ) );

                        writer.EmitInstruction( OpCodeNumber.Ret );
                        writer.DetachInstructionSequence();
                    }

                    // Public parameterless constructor so the activator type itself can be
                    // instantiated.
                    ConstructorBuilder.CreateDefaultConstructor( activatorType, MethodAttributes.Public );

                    CustomAttributeDeclaration activatorAttribute = new CustomAttributeDeclaration(
                        module.FindMethod( (INamedType)module.Cache.GetType( typeof(ActivatorTypeAttribute) ), ".ctor" ) );
                    // The attribute's only argument is the activator type, stored as a typeof
                    // value.
                    activatorAttribute.ConstructorArguments.Add(
                        new MemberValuePair( MemberKind.Parameter, 0, null,
                            new SerializedValue( TypeSerializationType.GetInstance( module ), activatorType ) ) );
                    module.AssemblyManifest.CustomAttributes.Add( activatorAttribute );
                }

                /// <summary>
                /// Walks from the serializer up through its declaring types, stopping before the
                /// outermost one. Protected or private-protected types become protected internal,
                /// private ones become internal, and the rest stay unchanged. A type in another
                /// module cannot be edited and produces SR0014 instead.
                /// </summary>
                private void FixVisibility( TypeDefDeclaration serializerType )
                {
                    for ( TypeDefDeclaration type = serializerType; type.DeclaringType != null; type = type.DeclaringType )
                    {
                        // AnsiClass is zero, so this initial value means no change is needed for
                        // the current type.
                        TypeAttributes visibility = TypeAttributes.AnsiClass;

                        switch ( type.Attributes & TypeAttributes.VisibilityMask )
                        {
                            case TypeAttributes.NestedFamily:
                            case TypeAttributes.NestedFamANDAssem:
                                visibility = TypeAttributes.NestedFamORAssem;
                                break;

                            case TypeAttributes.NestedPrivate:
                                visibility = TypeAttributes.NestedAssembly;
                                break;
                        }

                        if ( visibility != 0 )
                        {
                            // Fix the non-visible type.
                            if ( type.Module != serializerType.Module )
                            {
                                SerializationMessageSource.Instance.Write( this.parent.targetType, SeverityType.Error, "SR0014",
                                    this.parent.targetType,
                                    type );
                            }
                            else
                            {
                                // Only the visibility bits are replaced; every other attribute
                                // flag is kept.
                                type.Attributes = ( type.Attributes & ~TypeAttributes.VisibilityMask ) | visibility;
                            }
                        }
                    }
                }

                /// <summary>
                /// Adds the nested public Serializer type to the target, derives it from the
                /// resolved base serializer, fills it with a constructor and overrides, and tags
                /// the target with SerializerAttribute. Returns null, after reporting SR0011, when
                /// the base serializer constructor is not visible from the new type.
                /// </summary>
                private TypeDefDeclaration CreateSerializerType(
                    TypeDefDeclaration targetType,
                    MethodDefDeclaration deserializingConstructor )
                {
                    TypeDefDeclaration serializerType = new TypeDefDeclaration
                                                            {
                                                                Attributes = TypeAttributes.NestedPublic,
                                                                Name = "Serializer"
                                                            };

                    targetType.Types.Add( serializerType );

                    // Copy generic parameters.
                    foreach ( GenericParameterDeclaration genericParameter in targetType.GenericParameters )
                    {
                        // A nested type in IL does not inherit its declaring type's generic
                        // parameters, so each one is cloned with its constraints; the serializer
                        // of Box<T> thus declares its own T.
                        GenericParameterDeclaration newGenericParameter = genericParameter.Clone( serializerType.Module );
                        serializerType.GenericParameters.Add( newGenericParameter );
                        newGenericParameter.Constraints.AddRangeClonedTranslated( genericParameter.Constraints, serializerType.Module );
                    }

                    ITypeSignature baseSerializerType = this.parent.baseSerializerType;

                    // A generic serializer definition, such as a Serializer nested in a generic
                    // base, is closed with the arguments of the target's base type.
                    if ( baseSerializerType.IsGenericDefinition )
                    {
                        baseSerializerType = ( (IGenericTypeDefinition)baseSerializerType ).GetGenericInstance(
                            this.parent.targetType.BaseType.GetGenericContext() );
                    }

                    serializerType.BaseType = targetType.Module.GetType( baseSerializerType.TranslateType( targetType.Module ) );

                    // Check that the serializer constructor is visible.

                    if ( !VisibilityHelper.IsVisible( this.parent.baseSerializerConstructor, serializerType ) )
                    {
                        SerializationMessageSource.Instance.Write(
                            this.parent.baseSerializerConstructor.GetMethodDefinition(),
                            SeverityType.Error,
                            "SR0011",
                            this.parent.baseSerializerType,
                            targetType );

                        return null;
                    }

                    // Add CompilerGeneratedAttribute to the serializer type.

                    CompilerGeneratedAttributeHelper.AddCompilerGeneratedAttribute( serializerType );

                    // Create the constructor.

                    this.CreateSerializerConstructor( serializerType );

                    // Add serialization methods to the serializer.

                    if ( targetType.IsValueType() )
                    {
                        // Structs get SerializeObject and DeserializeObject from
                        // ValueTypeSerializer<T>; classes get SerializeObject, DeserializeFields
                        // and CreateInstance.
                        this.CreateValueTypeSerializeMethod( targetType, serializerType );
                        this.CreateValueTypeDeserializeMethod( targetType, serializerType );
                    }
                    else
                    {
                        this.CreateReferenceTypeSerializeMethod( targetType, serializerType );
                        this.CreateReferenceTypeDeserializeMethod( targetType, serializerType );
                        this.CreateCreateInstanceMethod( serializerType, deserializingConstructor );
                    }

                    // Tag the target type with SerializerAttribute.

                    CustomAttributeDeclaration psCustomAttribute = new CustomAttributeDeclaration( this.parent.parent.assets.PSerializerAttributeConstructor );
                    // The attribute is added to the target first and then given its single
                    // argument, the serializer type stored as a typeof value.
                    targetType.CustomAttributes.Add( psCustomAttribute );
                    psCustomAttribute.ConstructorArguments.Add(
                        new MemberValuePair( MemberKind.Parameter, 0, "type",
                            new SerializedValue( TypeSerializationType.GetInstance( psCustomAttribute.Module ), serializerType ) ) );

                    return serializerType;
                }

                /// <summary>
                /// Overrides CreateInstance without a base call. For a concrete class it returns a
                /// new instance built by the deserializing constructor with null as the context;
                /// for an abstract class it throws InvalidOperationException, since such a type
                /// cannot be instantiated.
                /// </summary>
                private void CreateCreateInstanceMethod(
                    TypeDefDeclaration serializerType,
                    MethodDefDeclaration deserializingConstructor )
                {
                    InstructionBlock instructionBlock = CreateOverrideMethod(
                        serializerType,
                        new GenericMethodReference( this.parent.parent.assets.ReferenceTypeSerializerCreateInstanceMethod, GenericMap.Empty ),
                        false );

                    using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                    {
                        InstructionSequence sequence = instructionBlock.AddInstructionSequence();
                        writer.AttachInstructionSequence( sequence );

                        if ( deserializingConstructor.DeclaringType.IsAbstract() )
                        {
                            // We have to create a method that throws. It doesn't make much
                            // sense to derive from an abstract type with no constructor.
                            writer.EmitInstructionMethod( OpCodeNumber.Newobj,
                                this.parent.parent.assets.InvalidOperationExceptionConstructor );
                            writer.EmitInstruction( OpCodeNumber.Throw );
                            // Nothing runs after throw, but the ret that CreateOverrideMethod
                            // appends after this block expects a value on the stack.
                            writer.EmitInstruction( OpCodeNumber.Ldnull ); // To satisfy the compiler.
                        }
                        else
                        {
                            writer.EmitInstruction( OpCodeNumber.Ldnull );
                            // The canonical generic instance refers to the constructor on the
                            // target instantiated with its own generic parameters, which the
                            // generic serializer shares.
                            writer.EmitInstructionMethod( OpCodeNumber.Newobj, deserializingConstructor.GetCanonicalGenericInstance() );
                        }

                        writer.DetachInstructionSequence();
                    }
                }

                /// <summary>
                /// Overrides the base SerializeObject, first calling the base implementation so
                /// inherited fields are written, then writing this type's fields.
                /// </summary>
                private void CreateReferenceTypeSerializeMethod( TypeDefDeclaration targetType, TypeDefDeclaration serializerType )
                {
                    InstructionBlock instructionBlock = CreateOverrideMethod(
                        serializerType,
                        this.parent.baseSerializeMethod,
                        true );

                    // Create an instruction sequence.

                    InstructionSequence sequence = instructionBlock.AddInstructionSequence();
                    // Index 2 is the arguments writer and index 0 the object, following the base
                    // SerializeObject signature.
                    ParameterDeclaration initializationArgumentsParameter = instructionBlock.MethodBody.Method.Parameters[2];
                    ParameterDeclaration objectParameter = instructionBlock.MethodBody.Method.Parameters[0];

                    // Create a model of instructions to emit.
                    using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                    {
                        writer.AttachInstructionSequence( sequence );

                        // Declare a local variable for the typed object.
                        LocalVariableSymbol objectVar = instructionBlock.DefineLocalVariable(
                            targetType.GetCanonicalGenericInstance(),
                            "o" );

                        // Cast the object to its type.
                        writer.EmitInstructionParameter( OpCodeNumber.Ldarg, objectParameter );
                        // castclass turns the untyped object argument into the target type once,
                        // so each field load uses the typed local.
                        writer.EmitInstructionType( OpCodeNumber.Castclass, objectVar.LocalVariable.Type );
                        writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, objectVar );

                        this.EmitSerializeFields( targetType, writer, initializationArgumentsParameter, instructionWriter => instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, objectVar ) );


                        writer.DetachInstructionSequence();
                    }
                }

                /// <summary>
                /// Overrides DeserializeFields, calling the base implementation first and then
                /// assigning each field of this type from the arguments reader.
                /// </summary>
                private void CreateReferenceTypeDeserializeMethod( TypeDefDeclaration targetType, TypeDefDeclaration serializerType )
                {
                    InstructionBlock instructionBlock = CreateOverrideMethod(
                        serializerType,
                        this.parent.baseDeserializeMethod,
                        true );

                    InstructionSequence sequence = instructionBlock.AddInstructionSequence();

                    // Index 1 is the arguments reader and index 0 the object to fill.
                    ParameterDeclaration initializationArgumentsParameter = instructionBlock.MethodBody.Method.Parameters[1];
                    ParameterDeclaration objectParameter = instructionBlock.MethodBody.Method.Parameters[0];

                    using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                    {
                        writer.AttachInstructionSequence( sequence );

                        // Declare a local variable for the typed object.
                        LocalVariableSymbol objectVar = instructionBlock.DefineLocalVariable(
                            targetType.GetCanonicalGenericInstance(),
                            "o" );

                        // Cast the object to its type.
                        writer.EmitInstructionParameter( OpCodeNumber.Ldarg, objectParameter );
                        writer.EmitInstructionType( OpCodeNumber.Castclass, objectVar.LocalVariable.Type );
                        writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, objectVar );

                        this.EmitDeserializeFields( targetType, writer, initializationArgumentsParameter, instructionWriter => instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, objectVar ) );


                        writer.DetachInstructionSequence();
                    }
                }

                /// <summary>
                /// For each collected field emits object.field =
                /// reader.GetValue&lt;TField&gt;(name, scope). The object is pushed first so it
                /// sits below the value that stfld stores.
                /// </summary>
                private void EmitDeserializeFields( TypeDefDeclaration targetType, InstructionWriter writer, ParameterDeclaration initializationArgumentsParameter, Action<InstructionWriter> loadObjectAction )
                {
                    string scope = GetScope( targetType );

                    foreach ( FieldDefDeclaration fieldDef in this.parent.serializableFields )
                    {
                        // Canonical instance gives the field as seen with the declaring type's own
                        // generic parameters; its type instantiates GetValue.
                        IField field = fieldDef.GetCanonicalGenericInstance();

                        // Emit instructions.
                        loadObjectAction( writer ); // object
                        writer.EmitInstructionParameter( OpCodeNumber.Ldarg, initializationArgumentsParameter ); //initialization arguments
                        writer.EmitInstructionString( OpCodeNumber.Ldstr, fieldDef.Name ); // name

                        writer.EmitInstructionString( OpCodeNumber.Ldstr, scope ); // scope

                        // GetValue is instantiated with the field type, so the returned value
                        // already has the type stfld expects.
                        writer.EmitInstructionMethod( OpCodeNumber.Callvirt,
                            ( (IGenericMethodDefinition)parent.parent.assets.ArgumentsReaderGetValueMethod ).GetGenericInstance(
                                new GenericMap( field.Module, null, new[] { field.FieldType } ) ) );
                        writer.EmitInstructionField( OpCodeNumber.Stfld, fieldDef.GetCanonicalGenericInstance() );
                    }
                }

                /// <summary>
                /// Overrides ValueTypeSerializer&lt;T&gt;.SerializeObject without a base call; the
                /// struct arrives as argument 0 and is loaded directly for each field.
                /// </summary>
                private void CreateValueTypeSerializeMethod( TypeDefDeclaration targetType, TypeDefDeclaration serializerType )
                {
                    InstructionBlock instructionBlock = CreateOverrideMethod(
                        serializerType,
                        this.parent.baseSerializeMethod,
                        false );

                    // Create an instruction sequence.

                    InstructionSequence sequence = instructionBlock.AddInstructionSequence();
                    // Index 1 is the arguments writer and index 0 the struct value.
                    ParameterDeclaration initializationArgumentsParameter = instructionBlock.MethodBody.Method.Parameters[1];
                    ParameterDeclaration objectParameter = instructionBlock.MethodBody.Method.Parameters[0];

                    using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                    {
                        writer.AttachInstructionSequence( sequence );

                        this.EmitSerializeFields( targetType, writer, initializationArgumentsParameter, instructionWriter => instructionWriter.EmitInstructionParameter( OpCodeNumber.Ldarg, objectParameter ) );


                        writer.DetachInstructionSequence();
                    }
                }

                /// <summary>
                /// For each collected field emits writer.SetValue&lt;TField&gt;(name, value,
                /// scope). Both serialize paths share this and differ only in how the object is
                /// loaded. Field order matches the deserializer because both iterate the same list.
                /// </summary>
                private void EmitSerializeFields( TypeDefDeclaration targetType, InstructionWriter writer, ParameterDeclaration initializationArgumentsParameter, Action<InstructionWriter> emitLoadObject )
                {
                    string scope = GetScope( targetType );

                    // Write serializable fields.
                    foreach ( FieldDefDeclaration fieldDef in this.parent.serializableFields )
                    {
                        IField field = fieldDef.GetCanonicalGenericInstance();

                        // Emit instructions.
                        writer.EmitInstructionParameter( OpCodeNumber.Ldarg, initializationArgumentsParameter ); // writer.
                        writer.EmitInstructionString( OpCodeNumber.Ldstr, fieldDef.Name ); // name
                        // o
                        emitLoadObject( writer );
                        writer.EmitInstructionField( OpCodeNumber.Ldfld, field ); // this
                        writer.EmitConvertToObject( field.FieldType ); // (object)
                        writer.EmitInstructionString( OpCodeNumber.Ldstr, scope ); // scope

                        // writer.SetValue( name, (object)this.x );
                        writer.EmitInstructionMethod( OpCodeNumber.Callvirt,
                            ( (IGenericMethodDefinition)parent.parent.assets.ArgumentsWriterSetValueMethod ).GetGenericInstance(
                                new GenericMap( field.Module, null, new[] { field.FieldType } ) ) );
                    }
                }

                /// <summary>
                /// Reflection name of the target with generic parameters ignored and nested-type
                /// '+' separators turned into dots; for Inner nested in N.Outer, N.Outer+Inner
                /// becomes N.Outer.Inner. Serialize and deserialize compute it the same way, so
                /// each value is read back under the name and scope it was written with.
                /// </summary>
                private static string GetScope( TypeDefDeclaration targetType )
                {
                    return ( targetType.GetReflectionName( ReflectionNameOptions.IgnoreGenericTypeDefParameters ) ).Replace( '+', '.' );
                }

                /// <summary>
                /// Overrides DeserializeObject: starts from a default-valued local struct, fills
                /// its fields through its address, and leaves the struct on the stack for the ret
                /// that CreateOverrideMethod appends.
                /// </summary>
                private void CreateValueTypeDeserializeMethod( TypeDefDeclaration targetType, TypeDefDeclaration serializerType )
                {
                    InstructionBlock instructionBlock = CreateOverrideMethod(
                        serializerType,
                        this.parent.baseDeserializeMethod,
                        false );

                    // Create an instruction sequence.

                    InstructionSequence sequence = instructionBlock.AddInstructionSequence();

                    // Index 0 is the arguments reader; there is no object argument, since the
                    // struct is created in this method.
                    ParameterDeclaration initializationArgumentsParameter = instructionBlock.MethodBody.Method.Parameters[0];

                    using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                    {
                        writer.AttachInstructionSequence( sequence );

                        // Declare a local variable for the typed object.
                        LocalVariableSymbol objectVar = instructionBlock.DefineLocalVariable(
                            targetType.GetCanonicalGenericInstance(),
                            "o" );

                        // ldloca loads the local's address so stfld changes the local itself
                        // rather than a copy.
                        this.EmitDeserializeFields( targetType, writer, initializationArgumentsParameter, instructionWriter => instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, objectVar ) );

                        // The filled struct becomes the method's return value.
                        writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, objectVar );

                        writer.DetachInstructionSequence();
                    }
                }

                /// <summary>
                /// Adds to the serializer a virtual method copying the template's name, access and
                /// signature, with types remapped into the serializer's generic context. The body
                /// is built from child blocks: an optional base call, an empty block returned to
                /// the caller for its code, and a final ret. Without NewSlot, the virtual method
                /// takes over the inherited slot.
                /// </summary>
                private static InstructionBlock CreateOverrideMethod( TypeDefDeclaration serializerType, GenericMethodReference templateMethod, bool invokeBaseMethod )
                {
                    // Create a method.
                    MethodDefDeclaration methodDef = new MethodDefDeclaration
                                                         {
                                                             Name = templateMethod.Method.Name,
                                                             Attributes = MethodAttributes.Virtual | ( templateMethod.Method.Attributes & MethodAttributes.MemberAccessMask ),
                                                             CallingConvention = CallingConvention.HasThis
                                                         };

                    serializerType.Methods.Add( methodDef );

                    // Template as seen from the serializer type, giving parameter and return types
                    // in its generic context.
                    IMethod translatedTemplateMethod = templateMethod.GetInstance( serializerType );

                    // Create a method body.
                    methodDef.ReturnParameter = templateMethod.Method.ReturnParameter.Clone( serializerType.Module,
                                                                           translatedTemplateMethod.ReturnType.MapGenericArguments(
                                                                           translatedTemplateMethod.GetGenericContext() ) );

                    foreach ( ParameterDeclaration parameter in templateMethod.Method.Parameters )
                    {
                        methodDef.Parameters.Add( parameter.Clone( methodDef.Module,
                                                      translatedTemplateMethod.GetParameterType( parameter.Ordinal ).MapGenericArguments( translatedTemplateMethod.GetGenericContext() ) ) );
                    }

                    methodDef.MethodBody.RootInstructionBlock = methodDef.MethodBody.CreateInstructionBlock();
                    InstructionBlock firstBlock;
                    using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                    {
                        // The base call is emitted only when requested and the template has a
                        // body; an abstract template cannot be called.
                        if ( invokeBaseMethod && !templateMethod.Method.IsAbstract )
                        {
                            InstructionBlock parentCall = methodDef.MethodBody.RootInstructionBlock.AddChildBlock();
                            InstructionSequence parentCallSequence = parentCall.AddInstructionSequence();
                            writer.AttachInstructionSequence( parentCallSequence );
                            // Pushes this and every parameter in order and uses call rather than
                            // callvirt, so the base implementation runs instead of dispatching
                            // back to this override.
                            writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                            foreach ( ParameterDeclaration parameter in methodDef.Parameters )
                            {
                                writer.EmitInstructionParameter( OpCodeNumber.Ldarg, parameter );
                            }

                            writer.EmitInstructionMethod( OpCodeNumber.Call, translatedTemplateMethod );
                            writer.DetachInstructionSequence();
                        }

                        // The caller fills this block; it is added before the ret block, so its
                        // instructions run before the return.
                        firstBlock = methodDef.MethodBody.RootInstructionBlock.AddChildBlock();

                        InstructionBlock childBlock = methodDef.MethodBody.RootInstructionBlock.AddChildBlock();
                        InstructionSequence sequence = childBlock.AddInstructionSequence();
                        writer.AttachInstructionSequence( sequence );
                        writer.EmitInstruction( OpCodeNumber.Ret );
                        writer.DetachInstructionSequence();
                    }

                    return firstBlock;
                }

                /// <summary>
                /// Adds the serializer's parameterless constructor. FamANDAssem (2) OR Family (4)
                /// gives 6, the Public access value. Its body calls the base serializer
                /// constructor, instantiated with the serializer's base type arguments, when one
                /// was resolved.
                /// </summary>
                private void CreateSerializerConstructor( TypeDefDeclaration serializerType )
                {
                    // Create a method.
                    MethodDefDeclaration methodDef = new MethodDefDeclaration
                                                         {
                                                             Attributes =
                                                                 MethodAttributes.FamANDAssem | MethodAttributes.Family
                                                                 | MethodAttributes.RTSpecialName | MethodAttributes.SpecialName,
                                                             Name = ".ctor",
                                                             CallingConvention = CallingConvention.HasThis
                                                         };

                    serializerType.Methods.Add( methodDef );

                    // Create a method body.
                    methodDef.ReturnParameter = ParameterDeclaration.CreateReturnParameter( serializerType.Module.Cache.GetType( typeof(void) ) );

                    InstructionBlock instructionBlock = methodDef.MethodBody.CreateInstructionBlock();
                    methodDef.MethodBody.RootInstructionBlock = instructionBlock;

                    // Create an instruction sequence.
                    InstructionSequence sequence = instructionBlock.AddInstructionSequence();

                    // Create a model of instructions to emit.
                    using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                    {
                        writer.AttachInstructionSequence( sequence );

                        if ( this.parent.baseSerializerConstructor != null )
                        {
                            // ReferenceTypeSerializerSerializer serializer
                            writer.EmitInstruction( OpCodeNumber.Ldarg_0 );

                            // call Serializer<[derived type]>.ctor()
                            writer.EmitInstructionMethod( OpCodeNumber.Call,
                                ( (IGenericMethodDefinition)this.parent.baseSerializerConstructor.TranslateMethod( serializerType.Module ) ).GetGenericInstance(
                                    serializerType.BaseType.GetGenericContext() ) );
                        }

                        // Return
                        writer.EmitInstruction( OpCodeNumber.Ret );
                        writer.DetachInstructionSequence();
                    }
                }

                /// <summary>
                /// Adds a protected constructor taking a PortableFormatterConstructorContext to the
                /// target class. Its body only calls the base constructor and returns, so field
                /// values arrive later from the generated DeserializeFields.
                /// </summary>
                private MethodDefDeclaration CreateDeserializingConstructor( TypeDefDeclaration targetType )
                {
                    // Create a method.
                    MethodDefDeclaration methodDef = new MethodDefDeclaration
                                                         {
                                                             Attributes =
                                                                 MethodAttributes.Family | MethodAttributes.RTSpecialName
                                                                 | MethodAttributes.SpecialName,
                                                             Name = ".ctor",
                                                             CallingConvention = CallingConvention.HasThis
                                                         };

                    targetType.Methods.Add( methodDef );

                    // Create a method body.
                    methodDef.ReturnParameter = ParameterDeclaration.CreateReturnParameter( targetType.Module.Cache.GetType( typeof(void) ) );
                    methodDef.Parameters.Add( new ParameterDeclaration( 0, "context", this.parent.parent.assets.PortableFormatterConstructorSignature.ParameterTypes[0] ) );

                    CompilerGeneratedAttributeHelper.AddCompilerGeneratedAttribute( methodDef );

                    InstructionBlock instructionBlock = methodDef.MethodBody.CreateInstructionBlock();
                    methodDef.MethodBody.RootInstructionBlock = instructionBlock;

                    // Create an instruction sequence.
                    InstructionSequence sequence = instructionBlock.AddInstructionSequence();

                    // Create a model of instructions to emit.
                    using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                    {
                        writer.AttachInstructionSequence( sequence );

                        if ( this.parent.baseConstructor != null )
                        {
                            // [derived type] this
                            writer.EmitInstruction( OpCodeNumber.Ldarg_0 );

                            // Forwards the context only when the base constructor takes
                            // parameters, which happens when the base's own deserializing
                            // constructor was found; a parameterless fallback receives only this.
                            if ( this.parent.baseConstructor.ParameterCount > 0 )
                            {
                                // [type] context
                                writer.EmitInstruction( OpCodeNumber.Ldarg_1 );
                            }

                            // call [base type]..ctor()
                            writer.EmitInstructionMethod( OpCodeNumber.Call,
                                ( (IGenericMethodDefinition)this.parent.baseConstructor.TranslateMethod( targetType.Module ) ).GetGenericInstance( targetType.BaseType.GetGenericContext() ) );
                        }


                        // Return
                        writer.EmitInstruction( OpCodeNumber.Ret );
                        writer.DetachInstructionSequence();
                    }

                    return methodDef;
                }
            }
        }

        /// <summary>
        /// Structural transformation shown under the name PSerializable; the weaving itself is done
        /// by TransformationInstance.Implement.
        /// </summary>
        private class Transformation : StructuralTransformation
        {
            public Transformation( PortableSerializerAspectWeaver aspectWeaver ) : base( aspectWeaver )
            {
            }

            public override string GetDisplayName( MethodSemantics semantic )
            {
                return "PSerializable";
            }
        }
    }
}
