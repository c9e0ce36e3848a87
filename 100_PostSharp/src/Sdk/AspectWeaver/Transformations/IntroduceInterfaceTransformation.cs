/*
 * Weaves interface introduction into a target type by adding private explicit implementations for
 * the methods of each requested interface and its base interfaces, unless a suitable public member
 * introduced by the same aspect instance already exists. Each generated method forwards the call
 * to an object held in an implementation field. The outer transformation declares an ordering
 * dependency and creates instances through CreateInstance. Each instance's constructor derives one
 * effect name per inherited interface, which feeds both a commute dependency and HasEffect.
 * Implement walks the specifications, recursing through base interfaces with one shared set that
 * stops repeats and cycles. It then records a sym join point with a description and a
 * lines-of-code-avoided count.
 */
using System;
using System.Diagnostics;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using System.Collections.Generic;
using PostSharp.Sdk.CodeWeaver;
using System.Reflection;
using System.Text;
using PostSharp.Sdk.WeavingSymbols;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Structural transformation that owns the interface-introduction effect; per-target work
    /// happens in the nested instance type, obtained from CreateInstance.
    /// </summary>
    internal class IntroduceInterfaceTransformation : StructuralTransformation
    {
        public IntroduceInterfaceTransformation(AspectWeaver aspectWeaver)
            : base(aspectWeaver)
        {
            ModuleDeclaration module = this.AspectInfrastructureTask.Project.Module;
            // Declares the InterfaceIntroduction effect. It then adds an Order dependency
            // positioned Before, which the And condition restricts to transformations of the same
            // aspect instance that have the MemberIntroduction effect. This matters because the
            // implementation field read by the generated methods may itself be an introduced
            // field.
            this.Effects.Add("InterfaceIntroduction");

            // Ensure that IntroduceMemberTransformation has already run on this target type.
            this.Dependencies.Add(new AspectDependency(AspectDependencyAction.Order,
                                                       AspectDependencyPosition.Before,
                                                       new AndDependencyCondition(
                                                           new SameAspectInstanceDependencyCondition(),
                                                           new AspectEffectDependencyCondition("MemberIntroduction"))));


        }

        /// <summary>
        /// Used when the implementation field already exists; the object it holds must be of, or
        /// castable to, each introduced interface, since every generated method loads it and calls
        /// through it.
        /// </summary>
        public AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance, IntroduceInterfaceSpecification[] introducedInterfaces, IField implementationFieldRef, SymJoinPointAttributes symJoinPointAttributes)
        {
            return new IntroduceInterfaceTransformationInstance(this, aspectWeaverInstance, introducedInterfaces, implementationFieldRef, symJoinPointAttributes);
        }

        /// <summary>
        /// Generic name for the transformation as a whole; each instance supplies a more precise
        /// name that lists its interfaces.
        /// </summary>
        public override string GetDisplayName(MethodSemantics semantic)
        {
            return "Introduces interfaces";
        }



        protected class IntroduceInterfaceTransformationInstance : StructuralTransformationInstance
        {
            /// <summary>
            /// Outer transformation, kept to reach the project module through its
            /// AspectInfrastructureTask.
            /// </summary>
            readonly IntroduceInterfaceTransformation parent;

            #region Construction

            /// <summary>
            /// Constructor called by this transformation and by <see cref="IntroduceMemberTransformation.IntroduceMemberTransformationInstance"/>.
            /// </summary>
            public IntroduceInterfaceTransformationInstance(IntroduceInterfaceTransformation parent,
               AspectWeaverInstance aspectWeaverInstance,
               IntroduceInterfaceSpecification[] introducedInterfaces,
               IField implementationFieldRef,
               SymJoinPointAttributes symJoinPointAttributes)
                : this(parent, aspectWeaverInstance, introducedInterfaces, symJoinPointAttributes)
            {
                // Assigned after the common constructor has run; derived types that use the
                // three-argument protected constructor assign this property themselves later.
                this.ImplementationFieldRef = implementationFieldRef;
            }

            /// <summary>
            /// Constructor called by derived classes (<see cref="IntroduceMemberTransformation"/>) when the implementation field
            /// is a field to be introduced (instance field) that has not been created yet at this time (will be assigned by this method).
            /// </summary>
            protected IntroduceInterfaceTransformationInstance(
                IntroduceInterfaceTransformation parent,
                AspectWeaverInstance aspectWeaverInstance,
                IntroduceInterfaceSpecification[] introducedInterfaces)
                : this(parent, aspectWeaverInstance, introducedInterfaces, aspectWeaverInstance.GetWeavingSymbolAttributes())
            {
            }

            /// <summary>
            /// Per-interface effect names computed in the constructor; a name shared by several
            /// specifications is stored once, and HasEffect reports these names alongside the base
            /// effects.
            /// </summary>
            private readonly Set<string> effects = new Set<string>();



            /// <summary>
            /// Common constructor for this instance or derived types.
            /// </summary>
            protected IntroduceInterfaceTransformationInstance(
                IntroduceInterfaceTransformation parent,
                AspectWeaverInstance aspectWeaverInstance,
                IntroduceInterfaceSpecification[] introducedInterfaces,
                SymJoinPointAttributes symJoinPointAttributes)
                : base(parent, aspectWeaverInstance, symJoinPointAttributes)
            {
                this.parent = parent;
                this.IntroducedInterfaces = introducedInterfaces;
                var dependencies = new List<AspectDependencyCondition>();
                var builder = new StringBuilder();

                foreach (IntroduceInterfaceSpecification spec in introducedInterfaces)
                {
                    foreach (ITypeSignature inheritedInterface in spec.InheritedInterfaces)
                    {
                        // Clears the shared builder so each name is written from scratch.
                        builder.Length = 0;
                        // Generic context of the target element's parent type, so the inherited
                        // interface's generic arguments are expressed in the target's own terms
                        // before the interface is named.
                        GenericMap mapping = ((IGeneric)aspectWeaverInstance.TargetElement.ParentType).GetGenericContext(GenericContextOptions.None);
                        inheritedInterface.MapGenericArguments(mapping.Translate(inheritedInterface.Module)).WriteReflectionName(builder, ReflectionNameOptions.SymFile);
                        string effect = StandardEffects.GetInterfaceIntroductionEffect(builder.ToString());
                        // AddIfAbsent returns false for a name already seen, so two specifications
                        // inheriting the same interface yield one condition, not two.
                        if (effects.AddIfAbsent(effect))
                            dependencies.Add(new NotDependencyCondition(new AspectEffectDependencyCondition(effect)));
                    }
                }

                // With no inherited interfaces at all, for example an empty specification array,
                // no dependency is added.
                if (dependencies.Count > 0)
                {
                    // The And of Not conditions matches only transformations that have none of
                    // these interface effects, so commutation is declared only against those;
                    // transformations introducing one of the same interfaces are left out.
                    AddDependency(new AspectDependency(AspectDependencyAction.Commute,
                                                       new AndDependencyCondition(dependencies.ToArray())));
                }
            }


            #endregion

            #region Aspect Weaver Transformation Instance Interface

            /// <summary>
            /// Specifications given at construction; GetDisplayName reads all of them, while
            /// Implement skips those flagged IsIgnored.
            /// </summary>
            protected IntroduceInterfaceSpecification[] IntroducedInterfaces
            {
                get;
                private set;
            }



            /// <summary>
            /// Gets the reference to the field that holds the reference to the introduced interface implementation.
            /// </summary>
            protected IField ImplementationFieldRef { get; set; }


            #endregion

            public override string GetDisplayName(MethodSemantics semantic)
            {
                StringBuilder builder = new StringBuilder();
                // Uses ExposedInterfaceType; two specs give "Introduces interfaces IA, IB", one
                // gives "Introduces interface IA", and an empty array gives "Introduces interface
                // " with nothing after it.
                builder.Append(this.IntroducedInterfaces.Length > 1 ? "Introduces interfaces " : "Introduces interface ");
                for (int i = 0; i < this.IntroducedInterfaces.Length; i++)
                {
                    if (i > 0)
                        builder.Append(", ");
                    builder.Append(this.IntroducedInterfaces[i].ExposedInterfaceType);
                }
                return builder.ToString();
            }

            public override void Implement(TransformationContext context)
            {
                // Process public interfaces.
                TypeDefDeclaration targetType = (TypeDefDeclaration)context.TargetElement;
                // Adds 2 per interface method visited across all specifications; for example, an
                // interface with three methods whose single base interface has two methods adds
                // 10.
                int linesOfCodeAvoided = 0;

                // Receives the namespace-less names of every interface whose methods are
                // generated, separated by commas.
                StringBuilder publicInterfaceList = new StringBuilder();
                StringBuilder protectedInterfaceList = new StringBuilder();
                // Shared across all specifications, so an interface reached from two of them,
                // directly or as a base, is processed once; equality uses TypeComparer, with an
                // initial capacity of 8.
                Set<ITypeSignature> alreadyImplementedInterfaces = new Set<ITypeSignature>(8, TypeComparer.GetInstance());

                foreach (IntroduceInterfaceSpecification introducedInterface in this.IntroducedInterfaces)
                {
                    // Ignored specifications contribute neither methods nor names.
                    if (!introducedInterface.IsIgnored)
                        this.ImplementPublicInterface(targetType, introducedInterface, alreadyImplementedInterfaces, publicInterfaceList, ref linesOfCodeAvoided);
                }

                // Create a sym join point to keep track of last modified time.
                SymJoinPointAttributes symJoinPointAttributes = SymJoinPointAttributes;
                // A join point is added only when at least one interface was actually processed;
                // if every interface was skipped, nothing is recorded.
                if (publicInterfaceList.Length > 0 || protectedInterfaceList.Length > 0)
                {
                    // Values already set on the attributes take precedence over the computed count
                    // and description.
                    if (!symJoinPointAttributes.LinesOfCodeAvoided.HasValue)
                        symJoinPointAttributes.LinesOfCodeAvoided = linesOfCodeAvoided;

                    if (symJoinPointAttributes.Description == null)
                    {
                        // For example, a public list "IFoo, IBar" produces the description
                        // "Introduces interface(s) IFoo, IBar".
                        StringBuilder builder = new StringBuilder("Introduces ");

                        if (publicInterfaceList.Length > 0)
                        {
                            builder.Append("interface(s) ");
                            builder.Append(publicInterfaceList);

                            if (protectedInterfaceList.Length > 0)
                                builder.Append(" and ");
                        }
                        if (protectedInterfaceList.Length > 0)
                        {
                            builder.Append("protected interface(s) ");
                            builder.Append(protectedInterfaceList);
                        }

                        symJoinPointAttributes.Description = builder.ToString();
                    }

                    this.AddSymJoinPoint(context, symJoinPointAttributes);
                }

            }

            /// <summary>
            /// Handles one specification by resolving the interface into the weaver's module, then
            /// skipping it, reporting it, or generating its methods and those of its bases before
            /// adding it to the type's interface list.
            /// </summary>
            private void ImplementPublicInterface(
                TypeDefDeclaration targetType,
                IntroduceInterfaceSpecification introducedInterface,
                Set<ITypeSignature> alreadyImplementedInterfaces,
                StringBuilder publicInterfaceList,
                ref int linesOfCodeAvoided)
            {
                ModuleDeclaration aspectWeaverModule = this.parent.AspectInfrastructureTask.Project.Module;
                // Translates the specification's interface into the project module so that set
                // lookups, assignability checks and emitted references all use that module's type.
                IType interfaceType = aspectWeaverModule.GetType(introducedInterface.InterfaceType.TranslateType(aspectWeaverModule));

                // Implement only when the type is not already implementing the interface.
                if (alreadyImplementedInterfaces.Contains(interfaceType))
                    return;

                // A type already assignable to the interface, through a base class or its own
                // declaration, gets nothing introduced; only InterfaceOverrideAction.Fail turns
                // this into error LA0004, and any other action skips silently.
                if (targetType.IsAssignableTo(interfaceType))
                {
                    if (introducedInterface.OverrideAction == InterfaceOverrideAction.Fail)
                    {
                        // Type '{1}' already implements introduced interface '{0}'.
                        AspectWeaverMessageSource.Instance.Write(targetType, SeverityType.Error, "LA0004", interfaceType, targetType);
                    }

                    return;
                }

                // Implement methods.
                this.ImplementInterfaceMethodsRecursive(targetType, interfaceType, interfaceType,
                    introducedInterface.AncestorOverrideAction, alreadyImplementedInterfaces, publicInterfaceList, ref linesOfCodeAvoided);

                // Add the interface.
                targetType.InterfaceImplementations.Add(interfaceType);
            }

            /// <summary>
            /// Generates forwarding methods for ancestorInterfaceType, then recurses into each of
            /// its base interfaces; childInterfaceType stays the interface named in the
            /// specification and is used only in error LA0005.
            /// </summary>
            private void ImplementInterfaceMethodsRecursive(
                TypeDefDeclaration targetType, IType childInterfaceType, IType ancestorInterfaceType,
                InterfaceOverrideAction overrideAction,
                Set<ITypeSignature> alreadyImplementedInterfaces,
                StringBuilder publicInterfaceList,
                ref int linesOfCodeAvoided)
            {
                // Determine whether the implementation is already overridden. Our implementation has lower priority.
                // (We should probably replace an implementation with a less derived type, but it is better protecting
                // the user than replacing a user's implementation).
                if (targetType.IsAssignableTo(ancestorInterfaceType))
                {
                    // When the type already implements this interface, its methods and all of its
                    // base interfaces are left alone, and Fail reports LA0005 naming both the
                    // requested and the existing interface.
                    if (overrideAction == InterfaceOverrideAction.Fail)
                    {
                        // Type '{1}' already implements '{2}'. Interfaces inherited from '{2}' cannot be introduced on this type.
                        AspectWeaverMessageSource.Instance.Write(targetType, SeverityType.Error, "LA0005",
                                                                 childInterfaceType, targetType, ancestorInterfaceType);
                    }

                    return;
                }

                // Marked before anything is generated, so a base interface that leads back here
                // through the recursion below is skipped instead of looping.
                alreadyImplementedInterfaces.Add(ancestorInterfaceType);

                // Record that we are going to implement the interface.
                if (publicInterfaceList.Length > 0)
                    publicInterfaceList.Append(", ");
                // Names are written without namespace, for example "IFoo, IBar", and end up in the
                // sym join point description.
                ancestorInterfaceType.WriteReflectionName(publicInterfaceList, ReflectionNameOptions.SkipNamespace);

                // One pooled writer serves every generated method of this interface; each body is
                // attached and detached in turn.
                using (InstructionWriter writer = InstructionWriter.GetInstance())
                {
                    // Iterate over all members of the interface to introduce an interface implementation.
                    ModuleDeclaration module = this.parent.AspectInfrastructureTask.Project.Module;
                    // Definition of the interface, needed to enumerate declared methods and base
                    // interfaces even when ancestorInterfaceType is a generic instance.
                    TypeDefDeclaration interfaceTypeDef = ancestorInterfaceType.GetTypeDefinition(BindingOptions.Default);
                    StringBuilder typeName = new StringBuilder(200);
                    ancestorInterfaceType.WriteReflectionName(typeName, ReflectionNameOptions.None);

                    foreach (MethodDefDeclaration interfaceMethod in interfaceTypeDef.Methods)
                    {
                        // Counted for every interface method, including those that end up reusing
                        // an existing member.
                        linesOfCodeAvoided += 2;

                        // Create a method reference to the interface method.
                        IMethod targetMethod = ancestorInterfaceType.Methods.GetMethod(interfaceMethod.Name, interfaceMethod.Translate(module), BindingOptions.Default);
                        IMethod callMethod;
                        // A generic method is called through an instance whose arguments are the
                        // implementing method's own generic parameters by position, so the
                        // generated method forwards its type arguments unchanged.
                        if (interfaceMethod.IsGenericDefinition)
                            callMethod = ((IGenericMethodDefinition)targetMethod).MethodSpecs.GetGenericInstance(module.Cache.GetGenericParameterArray(interfaceMethod.GenericParameters.Count, GenericParameterKind.Method), true);
                        else
                            callMethod = targetMethod;

                        // Looks up a method on the target type that already matches this interface
                        // method.
                        GenericMethodReference overriddenMethod = interfaceMethod.FindOverride(targetType, false);

                        // An existing match is reused only when it is a public, instance, virtual
                        // method declared on the target type itself and tagged as introduced by
                        // this same aspect weaver instance; in every other case, including no
                        // match, a new explicit implementation is generated.
                        if (overriddenMethod == null || overriddenMethod.Method.Visibility != Visibility.Public || 
                            overriddenMethod.Method.IsStatic || 
                            !overriddenMethod.Method.IsVirtual ||
                            !ReferenceEquals(overriddenMethod.Method.DeclaringType, targetType) || 
                            overriddenMethod.Method.GetTag<object>(IntroduceMemberTransformation.IntroducingAspectWeaverInstanceTag) != this.AspectWeaverInstance)
                        {
                            // Create a method that implements the interface.
                            MethodDefDeclaration implMethodDef = new MethodDefDeclaration { Name = ancestorInterfaceType + "." + interfaceMethod.Name, CallingConvention = CallingConvention.HasThis };
                            // The name combines the interface and method names, so it differs from
                            // any member named only after the method.
                            targetType.Methods.Add(implMethodDef);
                            CompilerGeneratedAttributeHelper.AddAttributes(implMethodDef);
                            // Private, final and newslot virtual: the method is reachable only
                            // through the interface, cannot be overridden by derived types, and
                            // occupies its own slot.
                            implMethodDef.Attributes = MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Private | MethodAttributes.Virtual;
                            // Maps this method explicitly to the interface method, which is what
                            // lets a private method serve as the implementation.
                            implMethodDef.InterfaceImplementations.Add(targetMethod);

                            // Clones each method-level generic parameter, translating its
                            // constraints into the module, so the implementation declares the same
                            // type parameters as the interface method.
                            foreach (GenericParameterDeclaration param in interfaceMethod.GenericParameters)
                            {
                                GenericParameterDeclaration cloneParameter = param.Clone(module);
                                implMethodDef.GenericParameters.Add(cloneParameter);

                                foreach (GenericParameterConstraintDeclaration paramConstraint in param.Constraints)
                                {
                                    cloneParameter.Constraints.Add(paramConstraint.ConstraintType.TranslateType(module));
                                }
                            }

                            // Maps the interface's type arguments and the method's generic
                            // parameters onto the implementation, and is used below to rewrite
                            // parameter and return types; for IComparer<string>, Compare(T, T)
                            // becomes Compare(string, string).
                            GenericMap mapping =
                                new GenericMap(module, ancestorInterfaceType.GetGenericContext(GenericContextOptions.None),
                                               implMethodDef.GenericParameters).Translate(module);

                            // Builds a body made of one block that holds one sequence, and points
                            // the writer at that sequence.
                            MethodBodyDeclaration methodBody = implMethodDef.MethodBody;
                            InstructionBlock methodBodyBlock = methodBody.CreateInstructionBlock();
                            methodBody.RootInstructionBlock = methodBodyBlock;
                            InstructionSequence methodBodySequence = methodBody.CreateInstructionSequence();
                            methodBodyBlock.AddInstructionSequence(methodBodySequence, NodePosition.After, null);
                            writer.AttachInstructionSequence(methodBodySequence);

                            // Emit "ldarg.0, ldfld this$..., `cast` interfaceType".
                            writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                            // The field must be set on the target object before the interface is
                            // used, since callvirt on a null reference throws.
                            writer.EmitInstructionField(OpCodeNumber.Ldfld, this.ImplementationFieldRef);
                            EmitCast(writer, this.ImplementationFieldRef.FieldType, ancestorInterfaceType);

                            // Each parameter is cloned with its type rewritten through the mapping
                            // and pushed in order, so arguments are forwarded one to one after the
                            // implementation object.
                            for (int i = 0; i < interfaceMethod.Parameters.Count; i++)
                            {
                                ParameterDeclaration param = interfaceMethod.Parameters[i];
                                ITypeSignature parameterType =
                                    param.ParameterType.TranslateType(module).MapGenericArguments(mapping);
                                ParameterDeclaration cloneParam = param.Clone(module, parameterType);
                                implMethodDef.Parameters.Add(cloneParam);
                                writer.EmitInstructionParameter(OpCodeNumber.Ldarg, cloneParam);
                            }

                            // The return parameter keeps the interface's attributes; its type is
                            // copied only when the interface method declares one.
                            implMethodDef.ReturnParameter = new ParameterDeclaration { Attributes = interfaceMethod.ReturnParameter.Attributes };
                            if (interfaceMethod.ReturnParameter.ParameterType != null)
                                implMethodDef.ReturnParameter.ParameterType = interfaceMethod.ReturnParameter.ParameterType.TranslateType(module).MapGenericArguments(mapping);

                            // Emit "callvirt interfaceType.m, ret".
                            writer.EmitInstructionMethod(OpCodeNumber.Callvirt, callMethod);
                            // Returns whatever callvirt left on the stack, or nothing for a void
                            // method.
                            writer.EmitInstruction(OpCodeNumber.Ret);
                            // Releases the sequence so the writer can be attached to the next
                            // method body.
                            writer.DetachInstructionSequence();
                        }
                    }

                    // Add indirect interfaces (interfaces that are visible and need to be implementable by the target type).
                    // Implement these interfaces.
                    foreach (InterfaceImplementationDeclaration interfaceImpl in interfaceTypeDef.InterfaceImplementations)
                    {
                        ITypeSignature indirectInterfaceRef = interfaceImpl.ImplementedInterface;
                        // Base interfaces are expressed in terms of ancestorInterfaceType's
                        // generic arguments, so IList<int> gives ICollection<int>; a signature
                        // that is not already an IType is obtained as a type specification.
                        ITypeSignature indirectMappedInterfaceRef = indirectInterfaceRef.TranslateType(module).MapGenericArguments(ancestorInterfaceType.GetGenericContext(GenericContextOptions.None));
                        IType indirectInterfaceType = indirectMappedInterfaceRef as IType ?? module.TypeSpecs.GetBySignature(indirectMappedInterfaceRef, true);

                        // It is possible that the interface was implemented by this weaver, thus we are recursing there forever.
                        if (alreadyImplementedInterfaces.Contains(indirectInterfaceType))
                            continue;

                        // childInterfaceType and the override action are passed down unchanged, so
                        // a conflict deep in the hierarchy is still reported against the interface
                        // that was requested.
                        this.ImplementInterfaceMethodsRecursive(targetType, childInterfaceType, indirectInterfaceType,
                                                                overrideAction, alreadyImplementedInterfaces, publicInterfaceList, ref linesOfCodeAvoided);
                    }
                }
            }

            /// <summary>
            /// Emits castclass only when the field's static type is not assignable to the
            /// interface; a field typed as object needs the cast, while a field typed as the
            /// interface does not. An object that does not implement the interface fails the cast
            /// at run time.
            /// </summary>
            private static void EmitCast(InstructionWriter instructionWriter, ITypeSignature fromType, ITypeSignature toType)
            {
                if (!fromType.IsAssignableTo(toType))
                {
                    instructionWriter.EmitInstructionType(OpCodeNumber.Castclass, toType);
                }
            }


            public override bool HasEffect(string effect)
            {
                // Adds the per-interface effect names computed in the constructor to the effects
                // reported by the base.
                return base.HasEffect(effect) || this.effects.Contains(effect);
            }
        }
    }
}
