/*
 * Generates the code that hands an aspect a delegate bound to a member of its target type. The
 * abstract transformation records the effects it provides and its dependencies on member
 * introductions. Its nested emitter writes type-initialization code that loads the aspect runtime
 * instance and lets a subclass push a delegate. That delegate is either stored into the aspect
 * field or passed to an add method on a collection already held in that field. FindAccessor
 * resolves a property or event accessor to the method that runs on the target type.
 * EmitMethodPointer picks ldftn or ldvirtftn depending on the import order.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;

abstract class MemberImportTransformation : StructuralTransformation
{
    /// <summary>
    /// Field on the aspect class that receives the imported delegate or holds the collection it is
    /// added to.
    /// </summary>
    protected readonly GenericFieldReference AspectField;
    protected readonly IImportMemberAdviseProperties AdviseProperties;
    protected readonly ITypeSignature FieldTypeSignature;

    protected MemberImportTransformation(AspectWeaver aspectWeaver, GenericFieldReference aspectField,
                                         IImportMemberAdviseProperties properties)
        : base(aspectWeaver)
    {
        this.AspectField = aspectField;
        // Translated into the module being woven so the signature can be used against that
        // module's declarations.
        this.FieldTypeSignature = aspectField.Field.FieldType.TranslateType(aspectWeaver.Module);
        this.AdviseProperties = properties;

        // The generic effect marks any import, while the per-name effect lets other dependencies
        // single out imports of this particular member.
        Effects.Add("MemberImport");
        Effects.Add(StandardEffects.GetMemberImportEffect(properties.MemberName));

        // Orders this import against member introductions made by the same aspect instance; the
        // position comes from the advice's Order property.
        Dependencies.Add(
            new AspectDependency(
                AspectDependencyAction.Order,
                ImportMemberOrderExtensions.ToDependencyPosition(properties.Order),
                new AndDependencyCondition(
                    new SameAspectInstanceDependencyCondition(),
                    new AspectEffectDependencyCondition("MemberIntroduction")
                    ))
                );
        // Require dependency whose condition matches transformations of the same aspect instance,
        // or ones lacking the member-introduction effect for this member name.
        Dependencies.Add(
            new AspectDependency(
                AspectDependencyAction.Require,
                new OrDependencyCondition(
                    new SameAspectInstanceDependencyCondition(),
                    new NotDependencyCondition(
                        new AspectEffectDependencyCondition(
                            StandardEffects.GetMemberIntroductionEffect(
                                properties.MemberName)))
                    ))
                );
    }

    protected abstract class MemberImportInstance : StructuralTransformationInstance
    {
        protected MemberImportInstance(MemberImportTransformation parent,
                                       AspectWeaverInstance aspectWeaverInstance)
            : base(parent, aspectWeaverInstance)
        {
        }

        /// <summary>
        /// Casts the member to a method group, so it must be a property or event. Returns null when
        /// that group has no accessor for the requested semantic. Overridable accessors are
        /// resolved against parentType. When an override is found, its generic map is composed with
        /// the member's so the import's generic arguments carry over. Non-virtual, sealed or
        /// sealed-type accessors are bound directly with the member's generic map.
        /// </summary>
        protected static GenericMethodReference FindAccessor( GenericMemberReference member, MethodSemantics semantic, TypeDefDeclaration parentType)
        {
            MethodDefDeclaration accessor = ((MethodGroupDeclaration) member.Member).GetAccessor(semantic);
            if (accessor != null)
            {
                if (accessor.IsVirtual && !accessor.IsSealed && !accessor.DeclaringType.IsSealed)
                {
                    GenericMethodReference overridenMethod = accessor.FindOverride(parentType);
                    // Reference comparison: the same accessor means no override exists, and
                    // FindOverride's result is returned unchanged.
                    if (overridenMethod.Method != accessor)
                        return new GenericMethodReference(overridenMethod.Method, overridenMethod.GenericMap.Apply(member.GenericMap));
                    else
                        return overridenMethod;
                }
                else
                    return new GenericMethodReference(accessor, member.GenericMap);
            }
            else
                return null;
        }
    }


    /// <summary>
    /// Type-initialization client that emits one import assignment. Dependencies copied from the
    /// aspect weaver instance let it be ordered alongside that aspect's other transformations.
    /// </summary>
    protected abstract class MemberImportEmitter
        : ITypeInitializationClient, IAspectDependencyMarker, IPriorityAwareDependencyObject, IAspectDependencyObject
    {
        private readonly AspectWeaverInstance aspectWeaverInstance;
        private readonly ImportMemberOrder order;
        private readonly IMethod addToCollectionMethod;

        /// <summary>
        /// Shared by every emitter. It provides the AspectSystemInitialization role and runs after
        /// the same aspect instance's AspectInstantiation role, since Emit reads the runtime
        /// instance. It also requires a condition on the same type.
        /// </summary>
        private static readonly AspectDependency[] localDependencies = new AspectDependency[]
            {
                new ProvideAspectRoleDependency("AspectSystemInitialization"),
                new AspectDependency(AspectDependencyAction.Order,
                                     AspectDependencyPosition.After,
                                     new AndDependencyCondition(
                                         new SameAspectInstanceDependencyCondition(),
                                         new AspectRoleDependencyCondition("AspectInstantiation")
                                         )),
                new AspectDependency(AspectDependencyAction.Require,
                                     new SameTypeDependencyCondition())
            };

        private readonly AspectDependency[] dependencies;

        private GenericFieldReference aspectField;


        protected GenericFieldReference GetAspectField()
        {
            return this.aspectField;
        }

        private void SetAspectField(GenericFieldReference value)
        {
            this.aspectField = value;
        }

        public abstract string GetDisplayName();

        protected abstract void EmitImportBody(InstructionWriter writer);

        protected MemberImportEmitter( GenericFieldReference aspectField, AspectWeaverInstance aspectWeaverInstance,
                                       ImportMemberOrder order,
                                       IMethod addToCollectionMethod = null)
        {
            this.SetAspectField(aspectField);
            this.order = order;
            this.addToCollectionMethod = addToCollectionMethod;
            this.aspectWeaverInstance = aspectWeaverInstance;

            // Example: 3 local dependencies plus 2 from the weaver instance plus 1 for a
            // collection gives 6 slots; the collection dependency goes in the last one, index 5.
            int dependencyCount = localDependencies.Length + aspectWeaverInstance.Dependencies.Count + (addToCollectionMethod == null ? 0 : 1);
            this.dependencies = new AspectDependency[dependencyCount];


            localDependencies.CopyTo(this.dependencies, 0);
            aspectWeaverInstance.Dependencies.CopyTo(this.dependencies, localDependencies.Length);

            if (addToCollectionMethod != null)
            {
                // Emit reads the collection out of the aspect field and calls add on it, so this
                // emitter must come after the same aspect instance's CreateBindingCollections
                // role.
                this.dependencies[this.dependencies.Length - 1] = new AspectDependency(AspectDependencyAction.Order,
                                                                                       AspectDependencyPosition.After,
                                                                                       new AndDependencyCondition(
                                                                                           new AspectRoleDependencyCondition("CreateBindingCollections"),
                                                                                           new SameAspectInstanceDependencyCondition()
                                                                                           ));
            }
        }

        /// <summary>
        /// The emitter declares no effects, so effect-based dependency conditions never match it.
        /// </summary>
        public bool HasEffect(string effect)
        {
            return false;
        }

        public IEnumerable<AspectDependency> Dependencies
        {
            get { return this.dependencies; }
        }

        public bool IsCommutative
        {
            get { return false; }
        }

        /// <summary>
        /// Leaves three stack states in order: the delegate target, then a function pointer, then
        /// the new delegate built by the bindingType constructor taking (object, IntPtr).
        /// </summary>
        protected void EmitMethodPointer(InstructionWriter writer, GenericMethodReference bindingGenericMemberReference, IType bindingType)
        {
            // For BeforeIntroductions, the binding method is replaced by the one MethodWeaverLinks
            // links to it for this aspect instance, keeping the generic map. If there is no link,
            // the original reference stays.
            if (this.order == ImportMemberOrder.BeforeIntroductions)
            {
                MethodDefDeclaration bindingDeclaration =
                    MethodWeaverLinks.FindLinkedMethod(bindingGenericMemberReference.Method,
                                                       this.aspectWeaverInstance);
                if (bindingDeclaration != null)
                    bindingGenericMemberReference =
                        new GenericMethodReference(bindingDeclaration,
                                                   bindingGenericMemberReference.GenericMap);

            }



            // The canonical generic instance of the target's declaring type binds the method
            // reference in terms of that type's own generic parameters.
            TypeDefDeclaration type = (TypeDefDeclaration)aspectWeaverInstance.TargetElement.ParentType;

            IMethod bindingDelegateMethod = bindingGenericMemberReference.GetInstance(
                GenericHelper.GetCanonicalGenericInstance(type));

            // Static methods get a null delegate target. Otherwise argument 0, the instance being
            // initialized, becomes the target.
            if (bindingDelegateMethod.IsStatic)
                writer.EmitInstruction(OpCodeNumber.Ldnull);
            else
                writer.EmitInstruction(OpCodeNumber.Ldarg_0);


            // ldvirtftn consumes an object reference, so dup keeps one copy as the delegate
            // target. Virtual dispatch is used only for overridable methods imported
            // AfterIntroductions.
            if (bindingDelegateMethod.IsVirtual && !bindingDelegateMethod.IsSealed && !bindingDelegateMethod.DeclaringType.IsSealed 
                && this.order == ImportMemberOrder.AfterIntroductions )
            {
                // Access virtually.
                writer.EmitInstruction(OpCodeNumber.Dup);
                writer.EmitInstructionMethod(OpCodeNumber.Ldvirtftn,
                                             bindingDelegateMethod);
            }
            else
            {
                // ldftn binds the exact method, with no dispatch to overrides.
                writer.EmitInstructionMethod(OpCodeNumber.Ldftn,
                                                             bindingDelegateMethod);
            }

            // New type()
            writer.EmitInstructionMethod(OpCodeNumber.Newobj,
                                         bindingType.Methods.GetMethod(".ctor", new MethodSignature(bindingType.Module,
                                                                                                    CallingConvention.HasThis,
                                                                                                    bindingType.Module.Cache.GetIntrinsic(IntrinsicType.Void),
                                                                                                    new ITypeSignature[] {bindingType.Module.Cache.GetIntrinsic(IntrinsicType.Object),
                                                                                                                          bindingType.Module.Cache.GetIntrinsic(IntrinsicType.IntPtr),
                                                                                                                          },
                                                                                                    0),
                                                                 BindingOptions.Default));
        }


        /// <summary>
        /// Writes into a new instruction sequence appended to the block and detaches afterwards, so
        /// the writer is left free for other clients.
        /// </summary>
        public void Emit(InstructionWriter writer, InstructionBlock block,
                         TypeInitializationClientScopes scope)
        {
            // Resolves the aspect field in the target's module under the aspect type's generic
            // context.
            IField instancedAspectField = this.GetAspectField().GetInstance(
                this.aspectWeaverInstance.TargetElement.Module,
                this.aspectWeaverInstance.AspectType.GetGenericContext(GenericContextOptions.None));


            InstructionSequence sequence = block.AddInstructionSequence(null, NodePosition.After, null);
            writer.AttachInstructionSequence(sequence);

            // Stack without a collection: [aspect, delegate], then stfld. With a collection:
            // [aspect], then ldfld gives [collection], the delegate gives [collection, delegate],
            // and the add method is called; GetMethodCallCode chooses the call opcode.
            if (this.addToCollectionMethod == null)
            {
                // It's not a collection.

                // Get the AspectInstance
                this.aspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(writer, null);

                // Create the delegate
                this.EmitImportBody(writer);

                // Write the field.
                writer.EmitInstructionField(OpCodeNumber.Stfld, instancedAspectField);
            }
            else
            {
                // It's a collection.

                // Get the AspectInstance
                this.aspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(writer, null);

                // Get the current collection and put it on the execution stack,
                writer.EmitInstructionField(OpCodeNumber.Ldfld, instancedAspectField);

                // Create the delegate and put it on the execution stack,
                this.EmitImportBody(writer);

                // Add to the collection.
                writer.EmitInstructionMethod(
                    this.addToCollectionMethod.GetMethodCallCode(),
                    this.addToCollectionMethod);
            }

            writer.DetachInstructionSequence();
        }

        
        /// <summary>
        /// Allows this initialization code to be emitted where the type may be marked
        /// beforefieldinit.
        /// </summary>
        public bool IsBeforeFieldInitSupported
        {
            get { return true; }
        }

        public AspectWeaverInstance GetAspectWeaverInstance()
        {
            return this.aspectWeaverInstance;
        }

        public AspectWeaver GetAspectWeaver()
        {
            return this.aspectWeaverInstance.AspectWeaver;
        }

        #region IPriorityAwareDependencyObject Members

        /// <summary>
        /// Uses the aspect weaver instance's priority, the same value
        /// AspectWeaverTransformationInstance reports.
        /// </summary>
        int IPriorityAwareDependencyObject.Priority
        {
            get { return this.aspectWeaverInstance.Priority; }
        }

        #endregion
    }

    /// <summary>
    /// Subclasses build the per-aspect-instance transformation that performs the import.
    /// </summary>
    public abstract AspectWeaverTransformationInstance CreateTransformation(AspectWeaverInstance aspectWeaverInstance);
}
