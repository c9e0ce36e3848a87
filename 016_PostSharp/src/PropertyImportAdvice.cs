/*
 * Generates instance-initialization code that imports into an aspect field an object built from
 * getter and setter delegates over a property of the target type. The supplied MemberFinder picks
 * the member. The field type's generic argument count selects plain accessors
 * (PropertyGetter<>/PropertySetter<>) or indexed ones (PropertyGetter<,>/PropertySetter<,>).
 * Implement checks the member's type and that it is a property, and nulls out missing or invisible
 * accessors. It then resolves the delegate types and the field type's constructor and registers a
 * PropertyImportInitializer. That initializer emits getter then setter delegates, or null for
 * either, followed by newobj. PropertyAccessorTypes holds the open definitions and constructor
 * signatures, shared through the module cache.
 */
using System;
using System.Collections.Generic;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;

internal sealed class PropertyImportAdvice : MemberImportTransformation
{
    private readonly PropertyAccessorTypes accessorTypes;
    /// <summary>
    /// Supplied by the creator of the advice; decides which member of the target type is imported
    /// for a given aspect type.
    /// </summary>
    private readonly MemberFinder memberFinder;

    public PropertyImportAdvice( AspectWeaver aspectWeaver, GenericFieldReference aspectField, IImportMemberAdviseProperties properties,
                                 MemberFinder memberFinder )
        : base( aspectWeaver, aspectField, properties )
    {
        this.memberFinder = memberFinder;
        // Built through the module cache with a factory, so the four accessor definitions and two
        // signatures can be shared by advices of the same module.
        this.accessorTypes = aspectWeaver.Module.Cache.GetItem( () => new PropertyAccessorTypes( aspectWeaver.Module ) );
    }

    public override AspectWeaverTransformationInstance CreateTransformation( AspectWeaverInstance aspectWeaverInstance )
    {
        return new PropertyImportTransformation( this, aspectWeaverInstance );
    }

    public override string GetDisplayName( MethodSemantics semantic )
    {
        return string.Format( "Imports property '{0}' into aspect field '{1}'", this.AdviseProperties.MemberName, this.AspectField.Field.Name );
    }

    private sealed class PropertyImportTransformation : MemberImportInstance
    {
        private readonly PropertyImportAdvice parent;

        public PropertyImportTransformation( PropertyImportAdvice parent, AspectWeaverInstance aspectWeaverInstance )
            : base( parent, aspectWeaverInstance )
        {
            this.parent = parent;
        }

        public override void Implement( TransformationContext context )
        {
            TypeDefDeclaration targetType = (TypeDefDeclaration) context.TargetElement;
            GenericMemberReference member;

            // Three outcomes: false returns without any message, true with a member continues, and
            // true with a null member is handled below as missing.
            if ( !this.parent.memberFinder.TryFindMember( targetType, this.AspectWeaverInstance.AspectType, out member ) )
            {
                return;
            }

            // The aspect type's generic context is used twice: once when mapping the field type,
            // and again when mapping the expected property type.
            GenericMap aspectGenericMap = ((IGeneric) this.AspectWeaverInstance.AspectType).GetGenericContext( GenericContextOptions.None );
            // The `as` cast leaves fieldType null for a non-generic field type; only a generic
            // instance gets its arguments mapped.
            GenericTypeInstanceTypeSignature fieldType =
                this.parent.FieldTypeSignature.GetNakedType( TypeNakingOptions.None ) as GenericTypeInstanceTypeSignature;

            if ( fieldType != null )
            {
                GenericMap fieldGenericMap = ((IGeneric) this.parent.FieldTypeSignature).GetGenericContext( GenericContextOptions.None );
                // Same composition as in method import: the field type's context, then the aspect
                // field's map translated into the field signature's module, then the aspect type's
                // context.
                fieldType = (GenericTypeInstanceTypeSignature) fieldType.MapGenericArguments(
                    fieldGenericMap.Apply( this.parent.AspectField.GenericMap.Translate( ((IModuleElement) this.parent.FieldTypeSignature).Module ) )
                                   .Apply( aspectGenericMap ) );
            }

            IGenericTypeDefinition getterDefinition;
            IGenericTypeDefinition setterDefinition;
            IMethodSignature constructorSignature;

            // Example: a field type X<int> has one argument and uses the plain getter, setter and
            // constructor signature. X<int,string> has two and uses the indexed set, with string
            // as the index type.
            if ( fieldType.GenericArguments.Count == 1 )
            {
                getterDefinition = this.parent.accessorTypes.getterDefinition;
                setterDefinition = this.parent.accessorTypes.setterDefinition;
                constructorSignature = this.parent.accessorTypes.constructorSignature;
            }
            else
            {
                getterDefinition = this.parent.accessorTypes.indexedGetterDefinition;
                setterDefinition = this.parent.accessorTypes.indexedSetterDefinition;
                constructorSignature = this.parent.accessorTypes.indexedConstructorSignature;
            }

            // A missing member is reported (LA0080) only for a required import; otherwise nothing
            // is registered.
            if ( member == null )
            {
                if ( this.parent.AdviseProperties.IsRequired )
                {
                    string indexText;
                    // For an indexed import, the message gets the second generic argument in
                    // parentheses so it names the index type; for a plain import it gets an empty
                    // text.
                    if ( fieldType.GenericArguments.Count > 1 )
                    {
                        indexText = "(" + fieldType.GenericArguments[1] + ")";
                    }
                    else
                    {
                        indexText = "";
                    }

                    SdkMessages.Messages.Write( targetType, SeverityType.Error, "LA0080",
                                                new object[] { this.parent.AspectField.Field, targetType, this.parent.AdviseProperties.MemberName, indexText } );
                }

                return;
            }

            // The first generic argument is the property value type; it is mapped again through
            // the aspect's map before comparing.
            ITypeSignature expectedType = fieldType.GenericArguments[0].MapGenericArguments( aspectGenericMap );

            // Unlike the event import, a type mismatch is always an error and stops the import,
            // whether or not it is required.
            if ( !((IEquatable<ITypeSignature>) member.MemberType).Equals( expectedType ) )
            {
                SdkMessages.Messages.Write( targetType, SeverityType.Error, "LA0081",
                                            new object[] { this.parent.AspectField.Field, member.Member.Name } );
                return;
            }

            // Any member that is not a property falls into the else branch, which reports LA0138
            // on the aspect field and returns.
            GenericPropertyReference property = member as GenericPropertyReference;
            GenericMethodReference getMethod;
            GenericMethodReference setMethod;

            if ( property != null )
            {
                getMethod = FindAccessor( property, MethodSemantics.Getter, targetType );
                // A missing or invisible accessor becomes null, so the emitter pushes null in that
                // constructor argument; a read-only property thus gets a null setter.
                if ( getMethod == null || !VisibilityHelper.IsVisible( getMethod.Method, targetType ) )
                {
                    getMethod = null;
                }

                setMethod = FindAccessor( property, MethodSemantics.Setter, targetType );
                if ( setMethod == null || !VisibilityHelper.IsVisible( setMethod.Method, targetType ) )
                {
                    setMethod = null;
                }
            }
            else
            {
                SdkMessages.Messages.Write( this.parent.AspectField.Field, SeverityType.Error, "LA0138",
                                            new object[] { member.Member, this.parent.AspectField.Field } );
                return;
            }

            // Example: for X<int,string> the map binds the two parameters to int and string. The
            // getter delegate becomes PropertyGetter<int,string>, and the constructor is looked up
            // on X<int,string> with the indexed signature.
            GenericMap genericMap = fieldType.GetGenericContext( GenericContextOptions.None );
            IType getDelegateType = targetType.Module.GetType( getterDefinition.GetGenericInstance( genericMap ) );
            IType setDelegateType = targetType.Module.GetType( setterDefinition.GetGenericInstance( genericMap ) );
            IMethod constructor = targetType.Module.GetType( fieldType ).Methods.GetMethod( ".ctor", constructorSignature, BindingOptions.Default );

            this.Transformation.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(
                targetType,
                new PropertyImportInitializer( this.parent.AspectField, this.AspectWeaverInstance, getMethod, setMethod, getDelegateType,
                                               setDelegateType, constructor, this.parent.AdviseProperties.MemberName,
                                               this.parent.AdviseProperties.Order ),
                TypeInitializationClientScopes.Instance );
        }
    }

    private sealed class PropertyImportInitializer : MemberImportEmitter
    {
        private readonly string propertyName;
        private readonly GenericMethodReference getMethod;
        private readonly GenericMethodReference setMethod;
        private readonly IType getDelegateType;
        private readonly IType setDelegateType;
        private readonly IMethod propertyConstructor;

        public PropertyImportInitializer( GenericFieldReference aspectField, AspectWeaverInstance aspectWeaverInstance, GenericMethodReference getMethod,
                                          GenericMethodReference setMethod, IType getDelegateType, IType setDelegateType,
                                          IMethod propertyConstructor, string propertyName, ImportMemberOrder order )
            : base( aspectField, aspectWeaverInstance, order, null )
        {
            this.getMethod = getMethod;
            this.setMethod = setMethod;
            this.getDelegateType = getDelegateType;
            this.setDelegateType = setDelegateType;
            this.propertyName = propertyName;
            this.propertyConstructor = propertyConstructor;
        }

        public override string GetDisplayName()
        {
            return "Imports property " + this.propertyName;
        }

        /// <summary>
        /// Pushes the getter then the setter delegate, each built with its own delegate type, in
        /// the order of the constructor's two parameters.
        /// </summary>
        protected override void EmitImportBody( InstructionWriter writer )
        {
            if ( this.getMethod != null )
            {
                this.EmitMethodPointer( writer, this.getMethod, this.getDelegateType );
            }
            else
            {
                writer.EmitInstruction( OpCodeNumber.Ldnull );
            }

            if ( this.setMethod != null )
            {
                this.EmitMethodPointer( writer, this.setMethod, this.setDelegateType );
            }
            else
            {
                writer.EmitInstruction( OpCodeNumber.Ldnull );
            }

            writer.EmitInstructionMethod( OpCodeNumber.Newobj, this.propertyConstructor );
        }
    }

    /// <summary>
    /// Open generic definitions and constructor signatures for both plain and indexed accessors.
    /// Implement chooses between the two sets per field type.
    /// </summary>
    private sealed class PropertyAccessorTypes
    {
        public readonly IGenericTypeDefinition getterDefinition;
        public readonly IGenericTypeDefinition setterDefinition;
        public readonly IGenericTypeDefinition indexedGetterDefinition;
        public readonly IGenericTypeDefinition indexedSetterDefinition;
        public readonly IMethodSignature constructorSignature;
        public readonly IMethodSignature indexedConstructorSignature;

        public PropertyAccessorTypes( ModuleDeclaration module )
        {
            this.getterDefinition = (IGenericTypeDefinition) module.FindType( typeof(PropertyGetter<>) );
            this.setterDefinition = (IGenericTypeDefinition) module.FindType( typeof(PropertySetter<>) );

            // A one-parameter open map, so the plain signature below stays expressed in that
            // parameter until matched against a closed field type.
            GenericMap genericMap = new GenericMap( module, module.Cache.GetGenericParameterArray( 1, GenericParameterKind.Type ), (IList<ITypeSignature>) null );

            ITypeSignature[] parameterTypes = new ITypeSignature[2];
            parameterTypes[0] = this.getterDefinition.GetGenericInstance( genericMap );
            parameterTypes[1] = this.setterDefinition.GetGenericInstance( genericMap );

            // An instance, void-returning constructor signature taking the getter instance and
            // then the setter instance.
            this.constructorSignature = new MethodSignature( module, CallingConvention.HasThis, module.Cache.GetIntrinsic( IntrinsicType.Void ),
                                                             parameterTypes, 0 );

            this.indexedGetterDefinition = (IGenericTypeDefinition) module.FindType( typeof(PropertyGetter<,>) );
            this.indexedSetterDefinition = (IGenericTypeDefinition) module.FindType( typeof(PropertySetter<,>) );

            // A two-parameter open map for the indexed accessors, whose second parameter is the
            // index type.
            GenericMap indexedGenericMap = new GenericMap( module, module.Cache.GetGenericParameterArray( 2, GenericParameterKind.Type ),
                                                           (IList<ITypeSignature>) null );

            ITypeSignature[] indexedParameterTypes = new ITypeSignature[2];
            indexedParameterTypes[0] = this.indexedGetterDefinition.GetGenericInstance( indexedGenericMap );
            indexedParameterTypes[1] = this.indexedSetterDefinition.GetGenericInstance( indexedGenericMap );

            this.indexedConstructorSignature = new MethodSignature( module, CallingConvention.HasThis, module.Cache.GetIntrinsic( IntrinsicType.Void ),
                                                                    indexedParameterTypes, 0 );
        }
    }
}
