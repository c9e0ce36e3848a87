/*
 * Imports a field or property of the aspect's target type into an aspect field as a location
 * binding. The transformation holds the settings shared by its instances, and CreateInstance makes
 * one instance per aspect weaver instance. That instance's Implement finds the member and builds a
 * binding type whose handler methods read and write the member. It then registers
 * type-initialization clients with Instance scope. When importing into a collection, one extra
 * client creates the collection object; it is registered only once per aspect field, because the
 * resolved Add method is cached in a dictionary tagged on the aspect weaver instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PostSharp;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AdviceWeavers;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Holds the settings common to every instance: whether the import goes into a collection, and
    /// the method references shared at module level. AspectField, Properties and MemberFinder come
    /// from the base class.
    /// </summary>
    internal class ImportLocationBindingTransformation : ImportMemberTransformation
    {
        /// <summary>
        /// Tag key under which each AspectWeaverInstance keeps its dictionary from collection-typed
        /// aspect field to resolved Add method, so the collection initializer for a field is
        /// created and registered at most once.
        /// </summary>
        private static readonly TagId initializeCollectionTagId =
            TagId.Register("14F8F318-E112-46A7-A519-7B09139D4649");

        /// <summary>
        /// When true, Implement resolves a public parameterless constructor and an Add method on
        /// the aspect field's type and passes that Add method to the initialization client; when
        /// false the client receives null.
        /// </summary>
        private readonly bool importIntoCollection;
        /// <summary>
        /// Method references resolved against the current module, used when emitting handler code
        /// and when resolving the collection's Add method.
        /// </summary>
        private readonly Assets assets;

        public ImportLocationBindingTransformation(AspectWeaver aspectWeaver, GenericFieldReference aspectField,
                                                   IImportMemberAdviseProperties properties,
                                                   IMemberFinder memberFinder, bool importIntoCollection)
            : base(aspectWeaver, aspectField, properties, memberFinder)
        {
            this.importIntoCollection = importIntoCollection;
            var module = aspectWeaver.Module;
            // Gets the Assets object through the module cache, with a factory that builds one for
            // this module when needed.
            assets = module.Cache.GetItem(() => new Assets(module));
        }

        /// <summary>
        /// Before any member is resolved, the name lists every candidate joined by "' or '";
        /// candidates Foo and Bar on field x give "Imports property 'Foo' or 'Bar' into aspect
        /// field 'x'".
        /// </summary>
        public override string GetDisplayName(MethodSemantics semantic)
        {
            return string.Format(CultureInfo.InvariantCulture, "Imports property '{0}' into aspect field '{1}'",
                                 string.Join("' or '", Properties.MemberNames),
                                 AspectField.Field.Name);
        }

        /// <summary>
        /// Each aspect weaver instance gets its own instance object, because the member found and
        /// the clients registered depend on that instance's target.
        /// </summary>
        public override AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance)
        {
            return new ImportLocationBindingTransformationInstance(this, aspectWeaverInstance);
        }

        /// <summary>
        /// Per-aspect-instance part of the import; its only mutable state is the name of the member
        /// found by Implement.
        /// </summary>
        private class ImportLocationBindingTransformationInstance : ImportMemberTransformationInstance
        {
            private readonly ImportLocationBindingTransformation parent;
            /// <summary>
            /// Null until Implement finds the member; while null, GetDisplayName falls back to the
            /// parent's list of candidate names.
            /// </summary>
            private string propertyName;

            public ImportLocationBindingTransformationInstance(ImportLocationBindingTransformation parent,
                                                               AspectWeaverInstance aspectWeaverInstance)
                : base(parent, aspectWeaverInstance)
            {
                this.parent = parent;
            }

            /// <summary>
            /// After Implement has run, reports the single resolved member name instead of the
            /// candidate list.
            /// </summary>
            public override string GetDisplayName(MethodSemantics semantic)
            {
                if (this.propertyName != null)
                {
                    return string.Format(CultureInfo.InvariantCulture,
                                         "Imports property '{0}' into aspect field '{1}'",
                                         propertyName, parent.AspectField.Field.Name);
                }
                return parent.GetDisplayName(semantic);
            }

            /// <summary>
            /// Order matters: the member is resolved first, then the binding type is built, then
            /// the collection-creation client (if needed), and finally the client that puts the
            /// binding into the aspect field.
            /// </summary>
            public override void Implement(TransformationContext context)
            {
                // The target element is cast directly, so this transformation is only valid on
                // type targets; any other element kind throws InvalidCastException.
                var targetType = (TypeDefDeclaration) context.TargetElement;

                // Find the property we want to import.
                GenericMemberReference genericMemberReference;
                // If no matching member exists, the method returns without building a binding type
                // or registering any client, and propertyName stays null.
                if (
                    !parent.MemberFinder.TryFindMember(targetType, AspectWeaverInstance.AspectType,
                                                       ImportKind.Property, out genericMemberReference))
                    return;

                // Recorded so GetDisplayName reports the member actually imported.
                this.propertyName = genericMemberReference.Member.Name;

                // Create a type that will host the binding.
                var bindingSingletonField = CreateBindingType(genericMemberReference, targetType);

                // Emit a dependency initialization for creating the binding collection if necessary.
                IMethod addToCollectionMethod = null;
                // Collection path: the binding is added through an Add method rather than
                // assigned, so the collection object itself must exist first.
                if (parent.importIntoCollection)
                {
                    // The dictionary is created lazily and stored on the aspect weaver instance,
                    // so later imports for the same instance see the same map.
                    var methodsByField =
                        AspectWeaverInstance.GetTag<Dictionary<FieldDefDeclaration, IMethod>>(initializeCollectionTagId);
                    if (methodsByField == null)
                    {
                        methodsByField = new Dictionary<FieldDefDeclaration, IMethod>();
                        AspectWeaverInstance.SetTag(initializeCollectionTagId,
                                                    methodsByField);
                    }
                    // The map is keyed by field definition, so several imports targeting one
                    // collection field share one entry.
                    var field = parent.AspectField.Field;

                    // Only the first import into a given field resolves the constructor and Add
                    // method and registers the collection-creation client; later ones reuse the
                    // cached Add method, so the collection is instantiated once.
                    if (!methodsByField.TryGetValue(field, out addToCollectionMethod))
                    {
                        // Works on the field type's definition because the constructor is looked
                        // up among declared methods.
                        var fieldType = field.FieldType.GetTypeDefinition();
                        // Looks for an instance constructor with void return, no parameters and no
                        // generic parameters; DontThrowException makes a miss yield null instead
                        // of an exception.
                        var fieldConstructor = (MethodDefDeclaration) fieldType.Methods.GetMethod(
                            ".ctor", new MethodSignature(fieldType.Module, CallingConvention.HasThis,
                                                         fieldType.Module.Cache.GetIntrinsic(IntrinsicType.Void),
                                                         null, 0), BindingOptions.DontThrowException);

                        // A missing or non-public constructor reports error LA0140 on the field
                        // and abandons this import; nothing is added to the map, so a later import
                        // into the same field repeats the check and the error.
                        if (fieldConstructor == null || fieldConstructor.Visibility != Visibility.Public)
                        {
                            AspectWeaverMessageSource.Instance.Write(field, SeverityType.Error, "LA0140",
                                                                     new object[] {field, field.FieldType});
                            return;
                        }

                        // Both the constructor and the Add method must be referenced from the
                        // module being woven, not from the module declaring the field.
                        var currentModule = this.AspectWeaver.Module;

                        // The constructor is translated into the current module and instantiated
                        // with the generic context of the field's type, so a field of a generic
                        // collection type gets the constructor of that concrete instance.
                        var translatedConstructor =
                            ((IGenericMethodDefinition) fieldConstructor.Translate(currentModule)).GetGenericInstance(
                                ((IGeneric) field.FieldType.Translate(currentModule)).GetGenericContext
                                    (GenericContextOptions.None));

                        // Finds the field type's Add matching ICollection<ILocationBinding>.Add; a
                        // missing one is treated as an internal assertion, not a user error.
                        var addMethod = BindingHelper.FindMethod(field.FieldType, parent.assets.CollectionOfLocationBindingAddMethod);
                        if (addMethod == null)
                        {
                            throw new AssertionFailedException( "Cannot find 'Add' method for field " + field.DeclaringType.Name + "." + field.Name + "." );
                        }
                        // Binds the Add method to the field type as translated into the current
                        // module.
                        addToCollectionMethod = addMethod.GetInstance(field.FieldType.TranslateType(currentModule));

                        // Cached before registration so that any further import into the same
                        // field takes the reuse branch above.
                        methodsByField.Add(field, addToCollectionMethod);

                        // Registers the collection-creation client on the target type with
                        // Instance scope; its dependencies order it after aspect instantiation.
                        this.Transformation.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(targetType,
                                                                                          new
                                                                                              InstantiateLocationBindingCollectionInitializationClient
                                                                                              (
                                                                                              AspectWeaverInstance,
                                                                                              parent.AspectField,
                                                                                              translatedConstructor),
                                                                                          TypeInitializationClientScopes
                                                                                              .Instance);
                    }
                }

                // Emit the dependency initialization client for initializing the binding collection
                this.Transformation.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(targetType,
                                                                                  new ImportLocationBindingInitializationClient
                                                                                      (parent.AspectField,
                                                                                       AspectWeaverInstance,
                                                                                       parent.Properties.Order,
                                                                                       genericMemberReference.Member,
                                                                                       bindingSingletonField,
                                                                                       addToCollectionMethod),
                                                                                  TypeInitializationClientScopes.
                                                                                      Instance);
            }

            /// <summary>
            /// Builds the generated binding type for the imported member, gives it a getter and/or
            /// setter handler, and returns its singleton field, which the initialization client
            /// later loads with ldsfld.
            /// </summary>
            private FieldDefDeclaration CreateBindingType(GenericMemberReference genericMemberReference,
                                                          TypeDefDeclaration targetType)
            {
                // The target type instantiated over its own generic parameters, so member
                // references emitted inside the handlers stay valid when the target type is
                // generic.
                var targetTypeCanonicalGenericInstance = GenericHelper.GetCanonicalGenericInstance(targetType);

                GenericFieldReference genericFieldReference = null;
                GenericPropertyReference genericPropertyReference = null;

                // A field is always readable and writable unless readonly; a property gets a
                // handler only for each accessor it actually declares.
                bool hasGetter, hasSetter;
                // Member kinds other than field and property are not expected from the finder and
                // raise an assertion.
                switch (genericMemberReference.Member.GetTokenType())
                {
                    case TokenType.FieldDef:
                        genericFieldReference = (GenericFieldReference) genericMemberReference;
                        hasGetter = true;
                        hasSetter = !genericFieldReference.Field.IsReadOnly;
                        break;
                    case TokenType.Property:
                        genericPropertyReference = (GenericPropertyReference) genericMemberReference;
                        hasGetter = genericPropertyReference.Property.Members.Contains(MethodSemantics.Getter);
                        hasSetter = genericPropertyReference.Property.Members.Contains(MethodSemantics.Setter);
                        break;
                    default:
                        throw new AssertionFailedException();
                }

                // The binding type reuses the target's generic parameters, adds none of its own,
                // is named after the member, and receives a generic map whose single type argument
                // is the member's type.
                var builder = LocationBindingTypeBuilder.CreateLocationBindingType(AspectWeaverInstance, targetType,
                                                                                targetType.GenericParameters,
                                                                                EmptyArray<GenericParameterDeclaration>
                                                                                    .GetInstance(),
                                                                                genericMemberReference.Member.Name,
                                                                                new GenericMap(targetType.Module, new[]
                                                                                                                      {
                                                                                                                          genericMemberReference
                                                                                                                              .
                                                                                                                              GetMemberType
                                                                                                                              (
                                                                                                                              targetTypeCanonicalGenericInstance)
                                                                                                                      }, null),
                                                                                genericMemberReference.Member);

                // One writer serves both handlers; each instruction sequence is attached, filled
                // and detached before the next is attached.
                using (var writer = InstructionWriter.GetInstance())
                {
                    // For static members no instance is loaded, and ldsfld/stsfld or a static call
                    // is used instead.
                    bool isStatic = genericMemberReference.Member.IsStatic;

                    // Write the getter.
                    if (hasGetter)
                    {
                        // Handler typed with the member's type as seen from the canonical target
                        // instance.
                        var getter = builder.CreateHandlerMethod(MethodSemantics.Getter,
                                                                 genericMemberReference.GetMemberType(
                                                                     targetTypeCanonicalGenericInstance));

                        // Each handler body is a fresh root block holding a single instruction
                        // sequence.
                        getter.MethodBody.RootInstructionBlock = getter.MethodBody.CreateInstructionBlock();
                        var getterInstructionSequence =
                            getter.MethodBody.RootInstructionBlock.AddInstructionSequence(null,
                                                                                          NodePosition.After);
                        writer.AttachInstructionSequence(getterInstructionSequence);
                        // Argument 1 is treated as a reference to the instance: it is dereferenced
                        // as object and then converted to the target type before the member is
                        // accessed.
                        if (!isStatic)
                        {
                            writer.EmitInstruction(OpCodeNumber.Ldarg_1);
                            writer.EmitInstructionLoadIndirect(
                                targetTypeCanonicalGenericInstance.Module.Cache.GetIntrinsic(IntrinsicType.Object));

                            writer.EmitConvertFromObject(targetTypeCanonicalGenericInstance);
                        }
                        // A field is read directly; a property is read by calling its getter after
                        // pushing any index arguments.
                        if (genericFieldReference != null)
                        {
                            writer.EmitInstructionField(isStatic ? OpCodeNumber.Ldsfld : OpCodeNumber.Ldfld,
                                                        genericFieldReference.GetInstance(
                                                            targetTypeCanonicalGenericInstance));
                        }
                        else
                        {
                            var genericGetter =
                                GenericHelper.GetCanonicalGenericInstance(
                                    genericPropertyReference.Property.Getter);
                            // A getter's parameters are all indices, so none is skipped.
                            EmitLoadIndexArguments(writer, genericGetter, false);
                            writer.EmitInstructionMethod(genericGetter.GetCallOpCode(), genericGetter);
                        }

                        writer.EmitInstruction(OpCodeNumber.Ret);
                        writer.DetachInstructionSequence();
                    }

                    // Write the setter.
                    if (hasSetter)
                    {
                        // Built the same way as the getter, but the value to store comes from
                        // argument 3.
                        var setter = builder.CreateHandlerMethod(MethodSemantics.Setter,
                                                                 genericMemberReference.GetMemberType(
                                                                     targetTypeCanonicalGenericInstance));

                        setter.MethodBody.RootInstructionBlock = setter.MethodBody.CreateInstructionBlock();
                        var getterInstructionSequence =
                            setter.MethodBody.RootInstructionBlock.AddInstructionSequence(null,
                                                                                          NodePosition.After);
                        writer.AttachInstructionSequence(getterInstructionSequence);
                        // Same instance loading as in the getter: dereference argument 1 as
                        // object, then convert it to the target type.
                        if (!isStatic)
                        {
                            writer.EmitInstruction(OpCodeNumber.Ldarg_1);
                            writer.EmitInstructionLoadIndirect(
                                targetTypeCanonicalGenericInstance.Module.Cache.GetIntrinsic(IntrinsicType.Object));
                            writer.EmitConvertFromObject(targetTypeCanonicalGenericInstance);
                        }
                        // For a field, the value in argument 3 is pushed after the instance and
                        // stored with stfld or stsfld.
                        if (genericFieldReference != null)
                        {
                            writer.EmitInstruction(OpCodeNumber.Ldarg_3);
                            writer.EmitInstructionField(isStatic ? OpCodeNumber.Stsfld : OpCodeNumber.Stfld,
                                                        genericFieldReference.GetInstance(
                                                            targetTypeCanonicalGenericInstance));
                        }
                        else
                        {
                            var genericSetter =
                                GenericHelper.GetCanonicalGenericInstance(
                                    genericPropertyReference.Property.Setter);

                            // A setter's last parameter is the assigned value, so it is excluded
                            // from the index arguments and pushed separately from argument 3.
                            EmitLoadIndexArguments(writer, genericSetter, true);

                            writer.EmitInstruction(OpCodeNumber.Ldarg_3);
                            writer.EmitInstructionMethod(genericSetter.GetCallOpCode(), genericSetter);
                        }
                        writer.EmitInstruction(OpCodeNumber.Ret);
                        writer.DetachInstructionSequence();
                    }
                }

                // The initialization client reads this static field to obtain the binding object.
                return builder.SingletonField;
            }

            /// <summary>
            /// Pushes a property's index arguments taken from argument 2. For a setter of this[int,
            /// string], the setter has three parameters and ignoreLastParameter is true, so indices
            /// 0 and 1 are loaded and the value parameter is skipped; a plain property getter has
            /// none and emits nothing.
            /// </summary>
            private void EmitLoadIndexArguments(InstructionWriter writer, IMethod underlyingMethod, bool ignoreLastParameter)
            {
                // Nothing to load when there are no parameters, or when the only parameter is the
                // setter value.
                if (underlyingMethod.ParameterCount == 0 || (underlyingMethod.ParameterCount == 1 && ignoreLastParameter) )
                    return;

                for (var i = 0; i < underlyingMethod.ParameterCount; i++)
                {
                    if (ignoreLastParameter && i == underlyingMethod.ParameterCount - 1)
                        break;
                    // Per index: load argument 2, push the index, call the cached GetArgument
                    // method, then convert the returned object to the parameter's type.
                    writer.EmitInstruction(OpCodeNumber.Ldarg_2);
                    writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, i);
                    writer.EmitInstructionMethod(OpCodeNumber.Callvirt, parent.assets.ArgumentsGetValueMethod);
                    writer.EmitConvertFromObject(underlyingMethod.GetParameterType(i));
                }
            }

            /// <summary>
            /// Type-initialization client that creates the binding collection and stores it in the
            /// aspect field of the aspect runtime instance; registered once per collection field.
            /// </summary>
            private class InstantiateLocationBindingCollectionInitializationClient : ITypeInitializationClient, IAspectInstanceAwareDependencyObject
            {
                /// <summary>
                /// Supplies the aspect runtime instance field, the aspect type's generic context,
                /// the priority and the weaver.
                /// </summary>
                private readonly AspectWeaverInstance aspectWeaverInstance;
                private readonly GenericFieldReference aspectField;
                /// <summary>
                /// Parameterless constructor already translated into the current module and
                /// instantiated for the field's type.
                /// </summary>
                private readonly IMethod fieldConstructor;

                public InstantiateLocationBindingCollectionInitializationClient(
                    AspectWeaverInstance aspectWeaverInstance, GenericFieldReference aspectField,
                    IMethod fieldConstructor)
                {
                    this.aspectWeaverInstance = aspectWeaverInstance;
                    this.aspectField = aspectField;
                    this.fieldConstructor = fieldConstructor;
                }

                /// <summary>
                /// Reports no effect for any effect name.
                /// </summary>
                public bool HasEffect(string effect)
                {
                    return false;
                }

                /// <summary>
                /// Provides the CreateBindingCollections and AspectSystemInitialization roles, runs
                /// after the same aspect instance's AspectInstantiation step, and commutes with
                /// other clients of this same type.
                /// </summary>
                private static readonly AspectDependency[] staticDependencies = new AspectDependency[]
                                                                                {
                                                                                    new ProvideAspectRoleDependency(
                                                                                        "CreateBindingCollections"),
                                                                                    new ProvideAspectRoleDependency(
                                                                                        "AspectSystemInitialization"),
                                                                                    // The collection is stored into the aspect instance: after its creation.
                                                                                    new AspectDependency(
                                                                                        AspectDependencyAction.Order,
                                                                                        AspectDependencyPosition.After,
                                                                                        new AndDependencyCondition(
                                                                                            new SameAspectInstanceDependencyCondition(),
                                                                                            new AspectRoleDependencyCondition(
                                                                                                "AspectInstantiation"))),
                                                                                    new AspectDependency(
                                                                                        AspectDependencyAction.Commute,
                                                                                        new
                                                                                            SameDependencyObjectTypeCondition())
                                                                                };

                public IList<AspectDependency> Dependencies
                {
                    // Returns the same shared array for every object of this class.
                    get { return staticDependencies; }
                }

                public string GetDisplayName()
                {
                    return string.Format(CultureInfo.InvariantCulture,
                                         "Instantiates binding collection for field \"{0}\".", aspectField.Field);
                }

                /// <summary>
                /// Reports non-commutative.
                /// </summary>
                public bool IsCommutative
                {
                    get { return false; }
                }

                AspectWeaverInstance IAspectInstanceAwareDependencyObject.AspectWeaverInstance => this.aspectWeaverInstance;

                /// <summary>
                /// Emits: load the aspect runtime instance, create a new collection with the stored
                /// constructor, store it into the aspect field.
                /// </summary>
                public void Emit(InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope)
                {
                    // The aspect field reference is instantiated in the target's module with the
                    // aspect type's generic context, so generic aspect types get a concrete field
                    // reference.
                    var aspectField = this.aspectField.GetInstance(
                        aspectWeaverInstance.TargetElement.Module,
                        aspectWeaverInstance.AspectType.GetGenericContext(GenericContextOptions.None));

                    // Appends the new sequence at the end of the block passed in.
                    var instructionSequence = block.AddInstructionSequence(null, NodePosition.After);
                    writer.AttachInstructionSequence(instructionSequence);

                    // Push the aspect instance onto the stack.
                    aspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(writer);

                    // Create a collection object and store it in the collection field.
                    writer.EmitInstructionMethod(OpCodeNumber.Newobj, this.fieldConstructor);
                    // Consumes the aspect instance and the new collection pushed above.
                    writer.EmitInstructionField(OpCodeNumber.Stfld, aspectField);

                    writer.DetachInstructionSequence();
                }


                /// <summary>
                /// Reports that beforefieldinit is supported.
                /// </summary>
                public bool IsBeforeFieldInitSupported
                {
                    get { return true; }
                }

                public AspectWeaver AspectWeaver
                {
                    get { return aspectWeaverInstance.AspectWeaver; }
                }

                /// <summary>
                /// Uses the priority of the aspect instance this client serves.
                /// </summary>
                public int Priority
                {
                    get { return aspectWeaverInstance.Priority; }
                }

                public AspectWeaverInstance AspectWeaverInstance
                {
                    get { return aspectWeaverInstance; }
                }
            }

            // ReSharper disable MemberHidesStaticFromOuterClass

            private class ImportLocationBindingInitializationClient : InitializationClient
            {
                /// <summary>
                /// Static singleton field of the generated binding type; its value is what gets
                /// imported.
                /// </summary>
                private readonly FieldDefDeclaration bindingSingletonField;
                /// <summary>
                /// Member being imported, used only for the display name.
                /// </summary>
                private readonly IMember importedMember;

                /// <summary>
                /// Order, aspect field and the possibly null Add method go to the base class, which
                /// emits the storing code.
                /// </summary>
                public ImportLocationBindingInitializationClient(
                    GenericFieldReference aspectField, AspectWeaverInstance aspectWeaverInstance, ImportMemberOrder order,
                    IMember importedMember,
                    FieldDefDeclaration bindingSingletonField, IMethod addToCollectionMethod)
                    : base(aspectField, aspectWeaverInstance, order, addToCollectionMethod)
                {
                    this.importedMember = importedMember;
                    this.bindingSingletonField = bindingSingletonField;
                }

                /// <summary>
                /// Says "field" when the imported member is a field definition and "property"
                /// otherwise.
                /// </summary>
                public override string GetDisplayName()
                {
                    return string.Format(CultureInfo.InvariantCulture,
                                         "Imports {0} \"{1}\" into aspect field \"{2}\".",
                                         importedMember.GetTokenType() == TokenType.FieldDef
                                             ? "field"
                                             : "property", importedMember.Name, AspectField.Field);
                }

                /// <summary>
                /// Supplies the value for the base class: the binding singleton, loaded through the
                /// field's canonical generic instance so that a generic binding type resolves to a
                /// concrete field.
                /// </summary>
                protected override void EmitLoadValue(InstructionWriter writer)
                {
                    writer.EmitInstructionField(OpCodeNumber.Ldsfld,
                                                GenericHelper.GetCanonicalGenericInstance(bindingSingletonField));
                }
            }

            // ReSharper restore MemberHidesStaticFromOuterClass
        }

        /// <summary>
        /// Method references resolved once per module and shared through the module cache.
        /// </summary>
        private class Assets
        {
            /// <summary>
            /// Reference to the GetArgument method of Arguments, called from the handlers to read
            /// index arguments.
            /// </summary>
            public readonly IMethod ArgumentsGetValueMethod;
            public readonly IMethod CollectionOfLocationBindingAddMethod;

            public Assets(ModuleDeclaration module)
            {
                // Looked up by the name "GetArgument" on the Arguments type as imported into the
                // module.
                ArgumentsGetValueMethod =
                    module.FindMethod(module.FindType(typeof (Arguments)), "GetArgument" );
                // Generic-instance reference to ICollection<ILocationBinding>.Add, used as the
                // pattern for finding each collection field type's Add method.
                this.CollectionOfLocationBindingAddMethod = module.FindMethod( typeof(ICollection<ILocationBinding>).GetMethod("Add"), BindingOptions.RequireGenericInstance);
            }
        }
    }
}
