/*
 * Lets an aspect read and write a property of the class it is applied to, through a field on the
 * aspect, by building that field's value from delegates over the property's accessors. When built,
 * the transformation fetches a shared set of delegate type definitions and constructor signatures
 * from the module cache. At weave time, each instance resolves the named property on the target
 * type and checks its type against the aspect field's generic arguments. It keeps only the
 * accessors visible from that type. It then registers a client with the type initialization
 * manager, which later emits IL that fills the aspect field with a new instance of the field's
 * type.
 */
using System.Collections.Generic;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;


namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Import transformation for properties; the work is done by the nested instance and
    /// initialization client classes, and the base class supplies the aspect field, the import
    /// attribute and the field type.
    /// </summary>
    internal sealed class ImportPropertyTransformation : ImportMemberTransformation
    {
        /// <summary>
        /// Delegate type definitions and constructor signatures shared by every property import in
        /// the module, chosen by the field type's arity in Implement.
        /// </summary>
        private readonly Assets assets;

        public ImportPropertyTransformation( AspectWeaver aspectWeaver, FieldDefDeclaration aspectField, ImportMemberAttribute attribute, AspectDependencyPosition importOrder )
            : base( aspectWeaver, aspectField, attribute, importOrder )
        {
            // Passes the cache a factory that builds the assets from the module, so the type
            // lookups and signature construction are not repeated for each import in the module.
            this.assets = aspectWeaver.Module.Cache.GetItem( () => new Assets( aspectWeaver.Module ) );
        }

        /// <summary>
        /// Each aspect instance gets its own transformation instance, which holds a reference back
        /// to this object for the attribute, the field and the shared assets.
        /// </summary>
        public override AspectWeaverTransformationInstance CreateInstance( AspectWeaverInstance aspectWeaverInstance )
        {
            return new ImportPropertyTransformationInstance( this, aspectWeaverInstance );
        }

        public override string GetDisplayName( MethodSemantics semantic )
        {
            return string.Format( "Import property '{0}' into aspect field '{1}'", this.Attribute.MemberName, this.AspectField.Name );
        }

        /// <summary>
        /// Per-aspect-instance half of the import, which does the resolving and checking for one
        /// target type.
        /// </summary>
        private sealed class ImportPropertyTransformationInstance : ImportMemberTransformationInstance
        {
            private readonly ImportPropertyTransformation parent;

            public ImportPropertyTransformationInstance( ImportPropertyTransformation parent, AspectWeaverInstance aspectWeaverInstance )
                : base( parent, aspectWeaverInstance )
            {
                this.parent = parent;
            }

            public override void Implement( TransformationContext context )
            {
                // The cast needs the aspect field's type, once modifiers are stripped, to be a
                // generic instance; its first generic argument is the property type and any second
                // one is the indexer parameter type.
                GenericTypeInstanceTypeSignature fieldType = (GenericTypeInstanceTypeSignature) this.parent.FieldType.GetNakedType( TypeNakingOptions.None );
                TypeDefDeclaration targetType = (TypeDefDeclaration) context.TargetElement;

                ITypeSignature[] indexerTypes;
                IGenericTypeDefinition getterDelegateTypeDefinition, setterDelegateTypeDefinition;
                IMethodSignature constructorSignature;

                // With one generic argument the property has no index, so the lookup uses no
                // parameter types and the one-parameter delegate forms. For example, arguments
                // (string, int) take the else branch: indexer types become [int] and the
                // two-parameter forms are used.
                if ( fieldType.GenericArguments.Count == 1 )
                {
                    indexerTypes = EmptyArray<ITypeSignature>.GetInstance();
                    getterDelegateTypeDefinition = this.parent.assets.PropertyGetterDelegateType1;
                    setterDelegateTypeDefinition = this.parent.assets.PropertySetterDelegateType1;
                    constructorSignature = this.parent.assets.PropertyConstructorSignature1;
                }
                else
                {
                    indexerTypes = new ITypeSignature[] { fieldType.GenericArguments[1] };
                    getterDelegateTypeDefinition = this.parent.assets.PropertyGetterDelegateType2;
                    setterDelegateTypeDefinition = this.parent.assets.PropertySetterDelegateType2;
                    constructorSignature = this.parent.assets.PropertyConstructorSignature2;
                }

                // Searches by name and by indexer parameter types, so for an indexed import only a
                // property whose single index parameter has the second argument's type can match.
                GenericPropertyReference property = targetType.FindProperty( this.parent.Attribute.MemberName, indexerTypes );

                if ( property == null )
                {
                    // A missing property is an error only when the import is required; otherwise
                    // the import is dropped without any message and the aspect field stays unset.
                    if ( this.parent.Attribute.IsRequired )
                    {
                        string indexerText;
                        // Adds the indexer type, in parentheses, to the error message's arguments
                        // so that an indexed import can be told apart from a plain one.
                        if ( fieldType.GenericArguments.Count > 1 )
                            indexerText = "(" + fieldType.GenericArguments[1].ToString() + ")";
                        else
                            indexerText = "";

                        AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0080",
                                                                  new object[] { this.parent.AspectField, targetType, this.parent.Attribute.MemberName, indexerText } );
                    }
                    return;
                }

                // The property type is resolved in the context of the target type and must equal
                // the field's first generic argument exactly. A mismatch aborts the import, with
                // an error when it is required and a warning otherwise.
                if ( !property.GetPropertyType( targetType ).Equals( fieldType.GenericArguments[0] ) )
                {
                    AspectWeaverMessageSource.Instance.Write( this.parent.Attribute.IsRequired ? SeverityType.Error : SeverityType.Warning, "LA0081",
                                                              new object[] { this.parent.AspectField, property } );
                    return;
                }

                // An accessor that is absent or not visible from the target type becomes null, so
                // the emitted code passes a null delegate for it instead of failing.
                GenericMethodReference getter = GetAccessor( property.Property, property.GenericMap, MethodSemantics.Getter, targetType );
                if ( getter != null && !VisibilityHelper.IsVisible( getter.Method, targetType ) ) getter = null;

                GenericMethodReference setter = GetAccessor( property.Property, property.GenericMap, MethodSemantics.Setter, targetType );
                if ( setter != null && !VisibilityHelper.IsVisible( setter.Method, targetType ) ) setter = null;

                // Instantiates the generic delegate definitions with the field type's own generic
                // arguments. This gives, for example, getter and setter delegates over string and
                // int for the field type above.
                GenericMap genericMap = fieldType.GetGenericContext( GenericContextOptions.None );
                IType getterDelegateType = targetType.Module.GetType( getterDelegateTypeDefinition.GetGenericInstance( genericMap ) );
                IType setterDelegateType = targetType.Module.GetType( setterDelegateTypeDefinition.GetGenericInstance( genericMap ) );
                // The constructor is looked up by the open signature from the assets, whose
                // parameters refer to the type's generic parameters rather than to concrete types.
                IMethod propertyConstructor = targetType.Module.GetType( fieldType ).Methods.GetMethod( ".ctor", constructorSignature, BindingOptions.Default );

                // Registration with instance scope means the emitted code is run as part of
                // initializing instances of the target type, not its static initialization.
                Transformation.AspectInfrastructureTask.TypeInitializationManager.RegisterClient( targetType,
                    new PropertyInitializationClient(
                        new GenericFieldReference( this.parent.AspectField, this.AspectWeaverInstance.AspectType.GetGenericContext( GenericContextOptions.None ) ),
                        this.AspectWeaverInstance, getter, setter, getterDelegateType, setterDelegateType, propertyConstructor,
                        this.parent.Attribute.MemberName, this.parent.Attribute.Order ),
                    TypeInitializationClientScopes.Instance );
            }
        }

        /// <summary>
        /// Initialization client that emits the code to build the value stored into the aspect
        /// field; the base class is given the field, the aspect instance and the order.
        /// </summary>
        private sealed class PropertyInitializationClient : InitializationClient
        {
            private readonly string propertyName;
            private readonly GenericMethodReference getMethod;
            private readonly GenericMethodReference setMethod;
            private readonly IType getDelegateType;
            private readonly IType setDelegateType;
            private readonly IMethod propertyConstructor;

            public PropertyInitializationClient( GenericFieldReference aspectField, AspectWeaverInstance aspectWeaverInstance,
                                                 GenericMethodReference getMethod, GenericMethodReference setMethod,
                                                 IType getDelegateType, IType setDelegateType, IMethod propertyConstructor,
                                                 string propertyName, ImportMemberOrder order )
                : base( aspectField, aspectWeaverInstance, order )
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
                return "Import property " + this.propertyName;
            }

            protected override void EmitLoadValue( InstructionWriter writer )
            {
                // The stack must end up holding the getter delegate and then the setter delegate,
                // matching the constructor's parameter order; a missing accessor is replaced by a
                // null reference.
                if ( this.getMethod != null )
                    LoadDelegate( writer, this.getMethod, this.getDelegateType );
                else
                    writer.EmitInstruction( OpCodeNumber.Ldnull );

                if ( this.setMethod != null )
                    LoadDelegate( writer, this.setMethod, this.setDelegateType );
                else
                    writer.EmitInstruction( OpCodeNumber.Ldnull );

                // Consumes the two delegates and leaves the new object on the stack for the base
                // class to store.
                writer.EmitInstructionMethod( OpCodeNumber.Newobj, this.propertyConstructor );
            }
        }

        /// <summary>
        /// Looks up the delegate types and builds the constructor signatures once per module.
        /// Members ending in 1 serve plain properties and members ending in 2 serve indexed ones.
        /// </summary>
        private class Assets
        {
            public readonly IGenericTypeDefinition PropertyGetterDelegateType1;
            public readonly IGenericTypeDefinition PropertySetterDelegateType1;
            public readonly IGenericTypeDefinition PropertyGetterDelegateType2;
            public readonly IGenericTypeDefinition PropertySetterDelegateType2;
            public readonly IMethodSignature PropertyConstructorSignature1;
            public readonly IMethodSignature PropertyConstructorSignature2;

            public Assets( ModuleDeclaration module )
            {
                this.PropertyGetterDelegateType1 = (IGenericTypeDefinition) module.FindType( typeof(PropertyGetter<>) );
                this.PropertySetterDelegateType1 = (IGenericTypeDefinition) module.FindType( typeof(PropertySetter<>) );
                // The map binds the delegates' arguments to type generic parameter 0 (and 1 for
                // the two-parameter form), so each signature describes an instance void
                // constructor taking a getter and a setter over the declaring type's own
                // parameters.
                GenericMap genericMap1 = new GenericMap( module.Cache.GetGenericParameterArray( 1, GenericParameterKind.Type ), (IList<ITypeSignature>) null );
                this.PropertyConstructorSignature1 = new MethodSignature( module, CallingConvention.HasThis, module.Cache.GetIntrinsic( IntrinsicType.Void ),
                                                                          new ITypeSignature[]
                                                                              {
                                                                                  this.PropertyGetterDelegateType1.GetGenericInstance( genericMap1 ),
                                                                                  this.PropertySetterDelegateType1.GetGenericInstance( genericMap1 )
                                                                              }, 0 );

                this.PropertyGetterDelegateType2 = (IGenericTypeDefinition) module.FindType( typeof(PropertyGetter<,>) );
                this.PropertySetterDelegateType2 = (IGenericTypeDefinition) module.FindType( typeof(PropertySetter<,>) );
                GenericMap genericMap2 = new GenericMap( module.Cache.GetGenericParameterArray( 2, GenericParameterKind.Type ), (IList<ITypeSignature>) null );
                this.PropertyConstructorSignature2 = new MethodSignature( module, CallingConvention.HasThis, module.Cache.GetIntrinsic( IntrinsicType.Void ),
                                                                          new ITypeSignature[]
                                                                              {
                                                                                  this.PropertyGetterDelegateType2.GetGenericInstance( genericMap2 ),
                                                                                  this.PropertySetterDelegateType2.GetGenericInstance( genericMap2 )
                                                                              }, 0 );
            }
        }
    }
}
