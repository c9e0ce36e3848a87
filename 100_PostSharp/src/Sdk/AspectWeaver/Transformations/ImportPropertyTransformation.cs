/*
 * Fills an aspect field, while a target type's instances are initialized, with an object built
 * from delegates to a property's getter and setter found on that type. Implement resolves the
 * property through the member finder and checks that its type equals the first generic argument of
 * the aspect field's type. It then picks one-argument or two-argument delegate definitions and a
 * constructor signature from the per-module Assets. It registers an
 * ImportPropertyInitializationClient with the type initialization manager, and that client's
 * EmitLoadValue later pushes the getter delegate or null, then the setter delegate or null, and
 * calls the field type's constructor. Lookup failures are reported as LA0139, LA0081 or LA0080
 * errors rather than thrown.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.AspectWeaver.AdviceWeavers;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal sealed class ImportPropertyTransformation : ImportMemberTransformation
    {
        /// <summary>
        /// Delegate definitions and constructor signatures shared by transformations of the same
        /// module, because they are taken from the module cache.
        /// </summary>
        private readonly Assets assets;

        public ImportPropertyTransformation(
            AspectWeaver aspectWeaver,
            GenericFieldReference aspectField,
            IImportMemberAdviseProperties properties,
            IMemberFinder memberFinder)
            : base(aspectWeaver, aspectField, properties, memberFinder)
        {
            // The factory builds Assets for the module cache; other transformations in the same
            // module receive the cached instance instead of repeating the FindType lookups.
            this.assets = aspectWeaver.Module.Cache.GetItem(() => new Assets(aspectWeaver.Module));
        }

        public override AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance)
        {
            return new ImportPropertyTransformationInstance(this, aspectWeaverInstance);
        }

        public override string GetDisplayName(MethodSemantics semantic)
        {
            // With member names A and B and a field named f, this yields: Imports property 'A' or
            // 'B' into aspect field 'f'.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Imports property '{0}' into aspect field '{1}'",
                string.Join("' or '", this.Properties.MemberNames),
                this.AspectField.Field.Name);
        }

        #region Nested type: ImportPropertyTransformationInstance

        private sealed class ImportPropertyTransformationInstance :
            ImportMemberTransformation.ImportMemberTransformationInstance
        {
            private readonly ImportPropertyTransformation parent;

            public ImportPropertyTransformationInstance(
                ImportPropertyTransformation parent,
                AspectWeaverInstance aspectWeaverInstance)
                : base(parent, aspectWeaverInstance)
            {
                this.parent = parent;
            }

            [SuppressMessage("Microsoft.Performance", "CA1811")]
            [SuppressMessage("Microsoft.Usage", "CA1806")]
            public override void Implement(TransformationContext context)
            {
                // The cast assumes the transformation targets a type definition; any other element
                // throws InvalidCastException here.
                TypeDefDeclaration targetType = (TypeDefDeclaration) context.TargetElement;
                // Generic context of the aspect type, used below both to close the field type and
                // to map the expected property type.
                GenericMap aspectTypeMap = this.AspectWeaverInstance.AspectType.GetGenericContext(GenericContextOptions.None);
                // The field type with modifiers stripped; 'as' yields null when it is not a
                // generic instance.
                GenericTypeInstanceTypeSignature fieldType =
                    this.parent.FieldType.GetNakedType(TypeNakingOptions.None) as GenericTypeInstanceTypeSignature;

                if (fieldType != null)
                {
                    // Composes three maps in order: the field type's own generic context, then the
                    // aspect field reference's map translated into the field type's module, then
                    // the aspect type's map. Arguments written against the aspect field thus end
                    // up expressed in the aspect type's terms.
                    GenericMap genericContext =
                        this.parent.FieldType.GetGenericContext(GenericContextOptions.None);

                    genericContext = genericContext.Apply(
                        this.parent.AspectField.GenericMap.Translate(this.parent.FieldType.Module));

                    GenericTypeInstanceTypeSignature fieldTypeInstance = fieldType;

                    genericContext = genericContext.Apply(aspectTypeMap);

                    // Replaces the field type with its instance after all composed arguments are
                    // substituted; the generic arguments read later come from this mapped
                    // signature.
                    fieldType = (GenericTypeInstanceTypeSignature) fieldTypeInstance.MapGenericArguments(genericContext);
                }

                GenericMemberReference memberRef;
                // Finding a member drives the import; when none is found, the else branch reports
                // an error only if the import is required.
                if (this.parent.MemberFinder.TryFindMember(targetType, this.AspectWeaverInstance.AspectType, out memberRef))
                {
                    GenericPropertyReference propertyRef = memberRef as GenericPropertyReference;

                    if (propertyRef == null)
                    {
                        // The member exists but is not a property, so nothing is registered and
                        // the aspect field is not initialized by this transformation.
                        AspectWeaverMessageSource.Instance.Write(this.parent.AspectField.Field, SeverityType.Error, "LA0139",
                          memberRef.Member, this.parent.AspectField.Field);
                        return;
                    }

                    IGenericTypeDefinition getDelegateType;
                    IGenericTypeDefinition setDelegateType;
                    IMethodSignature constructorSignature;
                    // The first generic argument is the property type; a second one, when present,
                    // is also shown as the parameter type in the LA0080 message.
                    if (fieldType.GenericArguments.Count == 1)
                    {
                        // We import a property without parameters.
                        getDelegateType = this.parent.assets.PropertyGetterDelegateType1;
                        setDelegateType = this.parent.assets.PropertySetterDelegateType1;
                        constructorSignature = this.parent.assets.PropertyConstructorSignature1;
                    }
                    else
                    {
                        // We import a property with parameters.
                        getDelegateType = this.parent.assets.PropertyGetterDelegateType2;
                        setDelegateType = this.parent.assets.PropertySetterDelegateType2;
                        constructorSignature = this.parent.assets.PropertyConstructorSignature2;
                    }

                    // Property type expected by the aspect field: the field type's first generic
                    // argument, mapped into the aspect type's generic context.
                    ITypeSignature aspectFieldPropertyType = fieldType.GenericArguments[0].MapGenericArguments(aspectTypeMap);
                    // Actual property type, resolved in the aspect type's module with no generic
                    // substitution.
                    ITypeSignature propertyType =
                        propertyRef.GetPropertyType(this.AspectWeaverInstance.AspectType.Module, GenericMap.Empty);

                    // The two types must be equal; a mismatch reports LA0081 against the target
                    // type and registers nothing.
                    if (!propertyType.Equals(aspectFieldPropertyType))
                    {
                        AspectWeaverMessageSource.Instance.Write(targetType, SeverityType.Error, "LA0081",
                          this.parent.AspectField.Field, memberRef.Member.Name);
                        return;
                    }

                    // A getter that is absent or not visible from the target type becomes null, so
                    // EmitLoadValue pushes ldnull in its place; the import still goes ahead.
                    GenericMethodReference getAccessor =
                        GetAccessor(propertyRef, MethodSemantics.Getter, targetType);
                    if (getAccessor == null || !VisibilityHelper.IsVisible(getAccessor.Method, targetType))
                    {
                        getAccessor = null;
                    }


                    // Handled like the getter: an absent or invisible setter becomes null rather
                    // than stopping the import.
                    GenericMethodReference setAccessor =
                        GetAccessor(propertyRef, MethodSemantics.Setter, targetType);
                    if (setAccessor == null || !VisibilityHelper.IsVisible(setAccessor.Method, targetType))
                    {
                        setAccessor = null;
                    }

                    // Closes the delegate definitions with the field type's own generic arguments;
                    // for arguments (int, string) the delegates become PropertyGetter<int,string>
                    // and PropertySetter<int,string>.
                    GenericMap typeMap = fieldType.GetGenericContext(GenericContextOptions.None);
                    IType getDelegateTypeInstance = targetType.Module.GetType(getDelegateType.GetGenericInstance(typeMap));
                    IType setDelegateTypeIstance = targetType.Module.GetType(setDelegateType.GetGenericInstance(typeMap));
                    // Picks the field type's constructor whose parameters match the open getter
                    // and setter shape prepared in Assets.
                    IMethod constructor =
                        targetType.Module.GetType(fieldType).Methods.GetMethod(".ctor", constructorSignature,
                                                                               BindingOptions.Default);

                    // Emission is deferred: Implement only registers the client with Instance
                    // scope, and the IL comes later from the client's EmitLoadValue.
                    this.Transformation.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(targetType, new ImportPropertyInitializationClient(
                        this.parent.AspectField,
                        this.AspectWeaverInstance,
                        getAccessor,
                        setAccessor,
                        getDelegateTypeInstance,
                        setDelegateTypeIstance,
                        constructor,
                        this.parent.Properties.MemberNames,
                        this.parent.Properties.Order), TypeInitializationClientScopes.Instance);
                }
                else
                {
                    // An optional import that finds no member is skipped without any message.
                    if (this.parent.Properties.IsRequired)
                    {
                        string parametersText;
                        // For a property with parameters, the message shows the second generic
                        // argument's text in parentheses; otherwise the text is empty.
                        if (fieldType.GenericArguments.Count > 1)
                        {
                            parametersText = "(" + fieldType.GenericArguments[1].ToString() + ")";
                        }
                        else
                        {
                            parametersText = "";
                        }

                        AspectWeaverMessageSource.Instance.Write(targetType, SeverityType.Error, "LA0080",
                                                this.parent.AspectField.Field, targetType,
                                                string.Join("\" or \"", this.parent.Properties.MemberNames),
                                                parametersText);
                    }
                }
            }
        }

        /// <summary>
        /// Carries the accessors, closed delegate types and constructor resolved in Implement;
        /// EmitLoadValue is the override through which it supplies the aspect field's value.
        /// </summary>
        private sealed class ImportPropertyInitializationClient :
            ImportMemberTransformation.InitializationClient
        {
            private readonly string[] propertyNames;
            private readonly GenericMethodReference getMethod;
            private readonly GenericMethodReference setMethod;
            private readonly IType getDelegateType;
            private readonly IType setDelegateType;
            private readonly IMethod propertyConstructor;

            public ImportPropertyInitializationClient(
                GenericFieldReference aspectField,
                AspectWeaverInstance aspectWeaverInstance,
                GenericMethodReference getMethod,
                GenericMethodReference setMethod,
                IType getDelegateType,
                IType setDelegateType,
                IMethod propertyConstructor,
                string[] propertyNames,
                ImportMemberOrder order)
                : base(aspectField, aspectWeaverInstance, order)
            {
                this.getMethod = getMethod;
                this.setMethod = setMethod;
                this.getDelegateType = getDelegateType;
                this.setDelegateType = setDelegateType;
                this.propertyNames = propertyNames;
                this.propertyConstructor = propertyConstructor;
            }

            public override string GetDisplayName()
            {
                return "Imports property " + string.Join(" or ", this.propertyNames);
            }

            /// <summary>
            /// Stack order matters: getter first and setter second match the constructor's
            /// parameter order in Assets, and newobj consumes both and leaves the new object.
            /// </summary>
            protected override void EmitLoadValue(InstructionWriter writer)
            {
                if (this.getMethod != null)
                {
                    // Inherited helper that pushes a delegate of getDelegateType for the getter
                    // accessor.
                    this.LoadDelegate(writer, this.getMethod, this.getDelegateType);
                }
                else
                {
                    writer.EmitInstruction(OpCodeNumber.Ldnull);
                }

                if (this.setMethod != null)
                {
                    this.LoadDelegate(writer, this.setMethod, this.setDelegateType);
                }
                else
                {
                    writer.EmitInstruction(OpCodeNumber.Ldnull);
                }

                writer.EmitInstructionMethod(OpCodeNumber.Newobj, this.propertyConstructor);
            }
        }

        #endregion

        #region Nested type: Assets

        /// <summary>
        /// Open delegate definitions and constructor signatures for properties without parameters
        /// (suffix 1) and with parameters (suffix 2), built once per module cache entry.
        /// </summary>
        private sealed class Assets
        {
            public readonly IGenericTypeDefinition PropertyGetterDelegateType1;
            public readonly IGenericTypeDefinition PropertySetterDelegateType1;
            public readonly IGenericTypeDefinition PropertyGetterDelegateType2;
            public readonly IGenericTypeDefinition PropertySetterDelegateType2;
            public readonly IMethodSignature PropertyConstructorSignature1;
            public readonly IMethodSignature PropertyConstructorSignature2;

            public Assets(ModuleDeclaration module)
            {
                this.PropertyGetterDelegateType1 =
                    (IGenericTypeDefinition) module.FindType(typeof(PropertyGetter<>));

                this.PropertySetterDelegateType1 =
                    (IGenericTypeDefinition) module.FindType(typeof(PropertySetter<>));

                // One type-kind generic parameter, so the signature's parameters are
                // PropertyGetter<!0> and PropertySetter<!0>, written against the declaring type's
                // parameter as the field type's open constructor is.
                GenericMap propertyGetterDelegateType1Map =
                    new GenericMap(module, module.Cache.GetGenericParameterArray(1, GenericParameterKind.Type), null);

                // Instance (HasThis) constructor returning void, taking the getter then the setter
                // delegate, with zero generic parameters.
                this.PropertyConstructorSignature1 = new MethodSignature(
                    module,
                    CallingConvention.HasThis,
                    module.Cache.GetIntrinsic(IntrinsicType.Void),
                    new IType[]
                        {
                            this.PropertyGetterDelegateType1.GetGenericInstance(propertyGetterDelegateType1Map),
                            this.PropertySetterDelegateType1.GetGenericInstance(propertyGetterDelegateType1Map)
                        },
                    0);

                this.PropertyGetterDelegateType2 = (IGenericTypeDefinition) module.FindType(typeof(PropertyGetter<,>));

                this.PropertySetterDelegateType2 = (IGenericTypeDefinition) module.FindType(typeof(PropertySetter<,>));

                // Two type-kind generic parameters, giving PropertyGetter<!0,!1> and
                // PropertySetter<!0,!1> for the second signature.
                GenericMap propertyGetterDelegateType2Map =
                    new GenericMap(module, module.Cache.GetGenericParameterArray(2, GenericParameterKind.Type), null);

                this.PropertyConstructorSignature2 = new MethodSignature(
                    module,
                    CallingConvention.HasThis,
                    module.Cache.GetIntrinsic(IntrinsicType.Void),
                    new IType[]
                        {
                            this.PropertyGetterDelegateType2.GetGenericInstance(propertyGetterDelegateType2Map),
                            this.PropertySetterDelegateType2.GetGenericInstance(propertyGetterDelegateType2Map)
                        },
                    0);
            }
        }

        #endregion
    }
}
