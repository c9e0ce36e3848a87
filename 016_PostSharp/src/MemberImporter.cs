/*
 * Lets an aspect reach a field or property of the type it enhances through a generated binding
 * object, optionally collected into a binding collection held in an aspect field. For each target
 * type, `Implement` looks up the member and emits a synthetic declaration whose getter and setter
 * read or write that member. It then registers type-initialization clients that run in instance
 * scope. When collecting, `BindingCollectionInitializer` creates the collection once per aspect
 * field. For every member found, `AddToCollectionInstruction` loads the binding's singleton field.
 * The `Add` method and `GetArgument` lookups are resolved once per module and shared through the
 * module cache.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;

#endregion

/// <summary>
/// Transformation that imports one matched member into one aspect field; `importIntoCollection`
/// chooses between a plain import and adding to a binding collection.
/// </summary>
internal class MemberImporter : MemberImportTransformation
{
    private readonly MemberFinder memberFinder;
    private readonly bool importIntoCollection;
    private readonly ImportMethods cachedInfo;

    public MemberImporter(AspectWeaver aspectWeaver, GenericFieldReference aspectField,
                          IImportMemberAdviseProperties properties, MemberFinder memberFinder,
                          bool importIntoCollection)
        : base(aspectWeaver, aspectField, properties)
    {
        this.memberFinder = memberFinder;
        this.importIntoCollection = importIntoCollection;
        // The module cache keeps a single `ImportMethods` per module, so the reflection lookups
        // run once even when many importers are built for the same module.
        this.cachedInfo = aspectWeaver.Module.Cache.GetItem(() => new ImportMethods(aspectWeaver.Module));
    }

    public override string GetDisplayName(MethodSemantics semantic)
    {
        // The aspect field name comes from the field reference, and the member name is the
        // advice's configured name, not the member that is actually matched.
        return string.Format("Imports field/property '{0}' into aspect field '{1}'", this.AdviseProperties.MemberName, this.AspectField.Field.Name);
    }

    public override AspectWeaverTransformationInstance CreateTransformation(AspectWeaverInstance aspectWeaverInstance)
    {
        return new ImportTransformation(this, aspectWeaverInstance);
    }

    /// <summary>
    /// Tag under which each aspect weaver instance stores its cache from aspect field to the
    /// collection's `Add` method.
    /// </summary>
    private static readonly TagId bindingCollectionAccessorCacheTag = TagId.Register("14F8F318-E112-46A7-A519-7B09139D4649");

    private class ImportTransformation : MemberImportInstance
    {
        /// <summary>
        /// Hides the base `parent` with a typed reference so the importer's private members are
        /// reachable without casts.
        /// </summary>
        private new readonly MemberImporter parent;

        public ImportTransformation(MemberImporter parent,
                                    AspectWeaverInstance aspectWeaverInstance)
            : base(parent, aspectWeaverInstance)
        {
            this.parent = parent;
        }

        public override void Implement(TransformationContext context)
        {
            // The transformation is applied to types, so the target element is the type being
            // enhanced.
            TypeDefDeclaration targetType = (TypeDefDeclaration)context.TargetElement;

            // Get the source field from the enhanced type.
            GenericMemberReference sourceMember;
            // When no member matches, nothing is emitted for this type and no message is written.
            if (!this.parent.memberFinder.FindMember(targetType, this.AspectWeaverInstance.AspectType, out sourceMember))
            {
                // It is ok to find nothing.
                return;
            }

            // Emit and add the method that provides the property/field for the field of the aspect
            FieldDefDeclaration getterSetterField = this.EmitGetterSetter(sourceMember, targetType);

            // Stays null when not importing into a collection, and that null is passed on to
            // `AddToCollectionInstruction`.
            IMethod collectionInitializerMethod = null;
            if (this.parent.importIntoCollection)
            {
                // The cache is per aspect weaver instance, so several members imported into the
                // same collection field share one `Add` method and one collection initializer.
                Dictionary<FieldDefDeclaration, IMethod> accessorCache = (Dictionary<FieldDefDeclaration, IMethod>) this.AspectWeaverInstance.GetTag(bindingCollectionAccessorCacheTag);

                if (accessorCache == null)
                {
                    // Created lazily on the first collection import for this aspect weaver
                    // instance.
                    accessorCache = new Dictionary<FieldDefDeclaration, IMethod>();
                    this.AspectWeaverInstance.SetTag(bindingCollectionAccessorCacheTag, accessorCache);
                }

                FieldDefDeclaration aspectField = this.parent.AspectField.Field;
                // Only the first member imported into a given aspect field goes through this
                // block; later ones reuse the cached `Add` method and skip the constructor check.
                if (!accessorCache.TryGetValue(aspectField, out collectionInitializerMethod))
                {
                    TypeDefDeclaration collectionType = aspectField.FieldType.GetTypeDefinition();

                    // The collection field must have a parameterless, accessible constructor
                    MethodDefDeclaration constructor =
                        (MethodDefDeclaration)
                        collectionType.Methods.GetMethod(
                            ".ctor",
                            new MethodSignature(collectionType.Module, CallingConvention.HasThis, collectionType.Module.Cache.GetIntrinsic(IntrinsicType.Void), null, 0),
                            BindingOptions.DontThrowException);

                    // The generated initializer calls `newobj` on this constructor, so a missing
                    // or non-public parameterless constructor cannot be emitted.
                    if (constructor == null || constructor.Visibility != Visibility.Public)
                    {
                        // LA0140 is reported on the aspect field with its type, and the return
                        // skips registering the import for this member.
                        SdkMessages.Messages.Write(aspectField, SeverityType.Error, "LA0140", aspectField, aspectField.FieldType);
                        return;
                    }

                    ModuleDeclaration thisModule = this.AspectWeaver.Module;
                    // The constructor is translated into the current module and instantiated with
                    // the field type's generic context. For a field of type `C<X>`, this yields
                    // `C<X>::.ctor`, not the open definition.
                    IMethod constructorInstance =
                        ((IGenericMethodDefinition) constructor.Translate(thisModule)).GetGenericInstance(((IGeneric) aspectField.FieldType.Translate(thisModule)).GetGenericContext(GenericContextOptions.None));

                    // We need to invoke Add to add a location binding.
                    MethodDefDeclaration addMethod = collectionType.FindMethod(this.parent.cachedInfo.collectionAddMethod);
                    // Binds the cached `ICollection<ILocationBinding>.Add` to the concrete field
                    // type, giving the method that `AddToCollectionInstruction` hands to its base.
                    collectionInitializerMethod = addMethod.GetInstance(aspectField.FieldType.TranslateType(thisModule));

                    // Cached before the initializer is registered, so the collection is created
                    // only once per aspect field.
                    accessorCache.Add(aspectField, collectionInitializerMethod);

                    // Instance scope means the collection is created during instance
                    // initialization of the target type, ordered by the initializer's declared
                    // dependencies.
                    this.Transformation.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(targetType, new BindingCollectionInitializer(this.AspectWeaverInstance, this.parent.AspectField, constructorInstance),
                                                                                                          TypeInitializationClientScopes.Instance);
                }
            }

            // Registered for every member found, including when no collection is used, in which
            // case the method argument is null.
            this.Transformation.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(targetType, new AddToCollectionInstruction(this.parent.AspectField,
                                                                                                                                          this.AspectWeaverInstance,
                                                                                                                                          this.parent.AdviseProperties.Order,
                                                                                                                                          sourceMember.Member,
                                                                                                                                          getterSetterField,
                                                                                                                                          collectionInitializerMethod),
                                                                                                  TypeInitializationClientScopes.Instance);
        }

        private FieldDefDeclaration EmitGetterSetter(GenericMemberReference member, TypeDefDeclaration targetType)
        {
            // Canonical instance of the target type; for a generic type this is the type
            // instantiated with its own generic parameters, so field and accessor references
            // resolve inside the generated code.
            ITypeSignature canonicalTargetTypeInstance = GenericHelper.GetCanonicalGenericInstance(targetType);
            GenericFieldReference field = null;
            GenericPropertyReference propertyReference = null;

            bool hasGetter, hasSetter;
            // The getter and setter flags decide which accessors are generated: a field always
            // gets a getter and gets a setter only if it is not read-only, while a property
            // mirrors whichever accessors it declares.
            switch (member.Member.GetTokenType())
            {
                case TokenType.FieldDef:
                    field = (GenericFieldReference) member;
                    hasGetter = true;
                    hasSetter = !field.Field.IsReadOnly;
                    break;

                case TokenType.Property:
                    propertyReference = (GenericPropertyReference) member;
                    hasGetter = propertyReference.Property.Members.Contains(MethodSemantics.Getter);
                    hasSetter = propertyReference.Property.Members.Contains(MethodSemantics.Setter);
                    break;

                default:
                    // Matched members are expected to be fields or properties only; any other
                    // token type is treated as an internal error.
                    throw new AssertionFailedException();
            }

            // The synthetic declaration shares the target type's generic parameters and is named
            // after the advice's member name. Its generic map carries the member's type, so the
            // accessors can be typed by it.
            ProxyWeaver syntheticDeclaration = ProxyWeaver.Create(this.AspectWeaverInstance, targetType, targetType.GenericParameters, EmptyArray<GenericParameterDeclaration>.GetInstance(), this.parent.AdviseProperties.MemberName,
                                                                  new GenericMap(targetType.Module, new[] { member.GetMemberType(canonicalTargetTypeInstance) }, null), member.Member);

            InstructionWriter writer = new InstructionWriter();
            try
            {
                // For static members no instance is loaded, and `ldsfld`/`stsfld` or the static
                // call form is used instead.
                bool isStatic = member.Member.IsStatic;

                if (hasGetter)
                {
                    MethodDefDeclaration getter = syntheticDeclaration.CreateAccessor(MethodSemantics.Getter, member.GetMemberType(canonicalTargetTypeInstance));
                    getter.MethodBody.RootInstructionBlock = getter.MethodBody.CreateInstructionBlock();
                    InstructionSequence getterSequence = getter.MethodBody.RootInstructionBlock.AddInstructionSequence(null, NodePosition.After, null);
                    writer.AttachInstructionSequence(getterSequence);

                    // Argument 1 is dereferenced as an object and converted to the canonical
                    // target type, giving the instance whose member is read.
                    if (!isStatic)
                    {
                        writer.EmitInstruction(OpCodeNumber.Ldarg_1);
                        writer.EmitInstructionLoadIndirect(targetType.Module.Cache.GetIntrinsic(IntrinsicType.Object));
                        writer.EmitConvertFromObject(canonicalTargetTypeInstance);
                    }

                    if (field != null)
                    {
                        // Stack before `ret`: the field value, read from the instance (or
                        // statically) and left as the getter's result.
                        writer.EmitInstructionField(isStatic ? OpCodeNumber.Ldsfld : OpCodeNumber.Ldfld, field.GetInstance(canonicalTargetTypeInstance));
                    }
                    else
                    {
                        // Canonical instantiation of the getter, for the same reason as the
                        // canonical target type above.
                        IMethod canonicalGetter = GenericHelper.GetCanonicalGenericInstance(propertyReference.Property.Getter);
                        // Indexer parameters are fetched from argument 2 before the call; an
                        // ordinary property getter adds nothing.
                        EmitExtraArguments(writer, canonicalGetter, false);

                        // The opcode is chosen from the method, so instance or static getters get
                        // the matching call form.
                        OpCodeNumber opCodeNumber = MethodExtensions.GetInvocationOpCode(canonicalGetter);

                        writer.EmitInstructionMethod(opCodeNumber, canonicalGetter);
                    }

                    writer.EmitInstruction(OpCodeNumber.Ret);

                    // Detaching lets the same writer be reattached to the setter's sequence.
                    writer.DetachInstructionSequence();
                }

                if (hasSetter)
                {
                    MethodDefDeclaration setter = syntheticDeclaration.CreateAccessor(MethodSemantics.Setter, member.GetMemberType(canonicalTargetTypeInstance));
                    setter.MethodBody.RootInstructionBlock = setter.MethodBody.CreateInstructionBlock();
                    InstructionSequence setterSequence = setter.MethodBody.RootInstructionBlock.AddInstructionSequence(null, NodePosition.After, null);
                    writer.AttachInstructionSequence(setterSequence);

                    if (!isStatic)
                    {
                        // Same instance loading as the getter; the instance has to be on the stack
                        // before the value for `stfld` or an instance setter call.
                        writer.EmitInstruction(OpCodeNumber.Ldarg_1);
                        writer.EmitInstructionLoadIndirect(targetType.Module.Cache.GetIntrinsic(IntrinsicType.Object));
                        writer.EmitConvertFromObject(canonicalTargetTypeInstance);
                    }

                    if (field != null)
                    {
                        // Argument 3 carries the value to store; stack is instance then value for
                        // `stfld`, or value alone for `stsfld`.
                        writer.EmitInstruction(OpCodeNumber.Ldarg_3);
                        writer.EmitInstructionField(isStatic ? OpCodeNumber.Stsfld : OpCodeNumber.Stfld, field.GetInstance(canonicalTargetTypeInstance));
                    }
                    else
                    {
                        IMethod canonicalSetter = GenericHelper.GetCanonicalGenericInstance(propertyReference.Property.Setter);
                        // For a setter the last parameter is the value, so only the index
                        // parameters are loaded from argument 2 here, and argument 3 is pushed
                        // after them.
                        EmitExtraArguments(writer, canonicalSetter, true);

                        writer.EmitInstruction(OpCodeNumber.Ldarg_3);

                        OpCodeNumber opCodeNumber = MethodExtensions.GetInvocationOpCode(canonicalSetter);

                        writer.EmitInstructionMethod(opCodeNumber, canonicalSetter);
                    }

                    writer.EmitInstruction(OpCodeNumber.Ret);

                    writer.DetachInstructionSequence();
                }


            }
            finally
            {
                // The writer is disposed even if emission throws, such as the assertion for an
                // unexpected member kind.
                if (writer != null)
                {
                    writer.Dispose();
                }
            }

            // The singleton field holds the binding instance; `AddToCollectionInstruction` loads
            // it with `ldsfld` when importing.
            return syntheticDeclaration.GetSingletonField();
        }

        /// <summary>
        /// Pushes an accessor's index arguments, each read from the argument-2 object by position
        /// and converted to the declared parameter type.
        /// </summary>
        private void EmitExtraArguments(InstructionWriter writer, IMethod accessor, bool isSetter)
        {
            // Plain properties have no index arguments: a getter with zero parameters, or a setter
            // whose only parameter is the value.
            if (accessor.ParameterCount == 0 || (accessor.ParameterCount == 1 && isSetter))
            {
                return;
            }

            // Example: for a getter `this[int a, string b]`, the loop emits `GetArgument(0)`
            // converted to int, then `GetArgument(1)` converted to string. For the matching setter
            // with parameters (a, b, value), it does the same for 0 and 1 and stops at 2.
            for (int i = 0; i < accessor.ParameterCount; i++)
            {
                if (isSetter && i == accessor.ParameterCount - 1)
                {
                    // Skip arguments for the 'setter' and the last argument as it's 'value'
                    return;
                }

                writer.EmitInstruction(OpCodeNumber.Ldarg_2);
                writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, i);
                // `GetArgument` is called with `callvirt` on the argument-2 object, using the
                // method cached in `ImportMethods`.
                writer.EmitInstructionMethod(OpCodeNumber.Callvirt, this.parent.cachedInfo.getArgumentMethod);
                writer.EmitConvertFromObject(accessor.GetParameterType(i));
            }
        }

        /// <summary>
        /// Instance-initialization client that stores a new collection into the aspect's collection
        /// field. It is registered once per aspect field and aspect weaver instance.
        /// </summary>
        internal class BindingCollectionInitializer : ITypeInitializationClient, IAspectDependencyMarker, IPriorityAwareDependencyObject, IAspectDependencyObject
        {
            private readonly AspectWeaverInstance aspectWeaverInstance;
            private readonly GenericFieldReference aspectField;
            private readonly IMethod fieldConstructor;

            public BindingCollectionInitializer(AspectWeaverInstance aspectWeaverInstance, GenericFieldReference aspectField, IMethod fieldConstructor)
            {
                this.aspectWeaverInstance = aspectWeaverInstance;
                this.aspectField = aspectField;
                this.fieldConstructor = fieldConstructor;
            }

            public bool HasEffect(string rationale)
            {
                // Reports no effect whatever rationale is passed.
                return false;
            }

            /// <summary>
            /// Provides the "CreateBindingCollections" and "AspectSystemInitialization" roles. It
            /// is ordered after the "AspectInstantiation" role of the same aspect instance, because
            /// the aspect object must exist before its field is set. It commutes with dependencies
            /// of the same type.
            /// </summary>
            private static readonly AspectDependency[] dependencies = new[]
                                                                      {
                                                                          new ProvideAspectRoleDependency("CreateBindingCollections"),
                                                                          new ProvideAspectRoleDependency("AspectSystemInitialization"),
                                                                          new AspectDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, 
                                                                            new AndDependencyCondition(
                                                                              new SameAspectInstanceDependencyCondition(),
                                                                              new AspectRoleDependencyCondition("AspectInstantiation"))),
                                                                          new AspectDependency(AspectDependencyAction.Commute, new SameTypeDependencyCondition())
                                                                      };

            public IEnumerable<AspectDependency> Dependencies
            {
                get { return dependencies; }
            }

            public string GetDisplayName()
            {
                return string.Format("Instantiates binding collection for field \"{0}\".", this.aspectField.Field);
            }

            public bool IsCommutative
            {
                get { return false; }
            }

            public void Emit(InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scopes)
            {
                // Resolves the collection field in the target module, in the aspect type's generic
                // context, so the `stfld` targets the right instantiation.
                IField collectionField = this.aspectField.GetInstance(this.aspectWeaverInstance.TargetElement.Module, this.aspectWeaverInstance.AspectType.GetGenericContext(GenericContextOptions.None));

                InstructionSequence sequence = block.AddInstructionSequence(null, NodePosition.After, null);
                writer.AttachInstructionSequence(sequence);

                // Loads the aspect runtime instance that owns the collection field; the stack
                // becomes [aspect, new collection] before the `stfld`.
                this.aspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(writer, null);

                // We eventually create the binding collection.
                writer.EmitInstructionMethod(OpCodeNumber.Newobj, this.fieldConstructor);

                // We push the binding collection to the field
                writer.EmitInstructionField(OpCodeNumber.Stfld, collectionField);

                writer.DetachInstructionSequence();
            }

            public bool IsBeforeFieldInitSupported
            {
                // Supported because the emitted code only creates an object and stores a field.
                get { return true; }
            }

            public AspectWeaver GetAspectWeaver()
            {
                return this.aspectWeaverInstance.AspectWeaver;
            }

            public int Priority
            {
                // Fixed priority; relative order comes from the declared dependencies.
                get { return 0; }
            }

            public AspectWeaverInstance GetAspectWeaverInstance()
            {
                return this.aspectWeaverInstance;
            }
        }

        /// <summary>
        /// Per-member import that loads the member's binding singleton; the method given to the
        /// base is the collection's `Add`, or null when not collecting.
        /// </summary>
        internal class AddToCollectionInstruction : MemberImportEmitter
        {
            private readonly FieldDefDeclaration bindingSingletonField;
            private readonly IMember importedMember;

            public AddToCollectionInstruction(GenericFieldReference aspectField, AspectWeaverInstance aspectWeaverInstance,
                                              ImportMemberOrder order, IMember importedMember,
                                              FieldDefDeclaration bindingSingletonField, IMethod addToCollectionMethod) : 
                base(aspectField, aspectWeaverInstance, order, addToCollectionMethod)
            {                
                this.importedMember = importedMember;
                this.bindingSingletonField = bindingSingletonField;
            }

            public override string GetDisplayName()
            {
                // The word "field" or "property" comes from the member's token type, so anything
                // that is not a field is described as a property.
                return string.Format("Imports {0} \"{1}\" into aspect field \"{2}\".",
                                     this.importedMember.GetTokenType() == TokenType.FieldDef ? "field" : "property",
                                     this.importedMember.Name, this.GetAspectField().Field);
            }

            protected override void EmitImportBody(InstructionWriter writer)
            {
                // The canonical generic instance is used so the synthetic declaration's static
                // field resolves when it is generic over the target type's parameters.
                writer.EmitInstructionField(OpCodeNumber.Ldsfld, GenericHelper.GetCanonicalGenericInstance(this.bindingSingletonField));
            }
        }
    }

    /// <summary>
    /// Holds methods that every importer in a module needs, stored in the module cache.
    /// </summary>
    private class ImportMethods
    {
        public readonly IMethod getArgumentMethod;
        public readonly IMethod collectionAddMethod;

        public ImportMethods(ModuleDeclaration module)
        {
            INamedType type;
            // `GetArgument` on `Arguments` is what the generated accessors use to read index
            // arguments.
            type = (INamedType) module.FindType(typeof(Arguments));
            this.getArgumentMethod = module.FindMethod(type, "GetArgument");
            this.collectionAddMethod = module.FindMethod(typeof(ICollection<ILocationBinding>).GetMethod("Add"), BindingOptions.RequireGenericInstance);
        }
    }
}
