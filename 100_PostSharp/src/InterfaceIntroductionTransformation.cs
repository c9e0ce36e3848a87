/*
 * Makes a target type implement interfaces by adding private explicit methods that forward each
 * interface call to an object stored in an implementation field. The transformation class declares
 * the "InterfaceIntroduction" effect and builds one instance per target through
 * CreateTransformation. Each instance derives a per-interface effect name when it is constructed,
 * reports those names through HasEffect, and declares that it commutes with transformations that
 * have none of them. Implement walks the descriptors and emits forwarding methods through
 * IntroduceInterface and the recursive AddMethods, which share one set of already handled
 * interfaces. It then records a symbol join point with a description and a count of avoided lines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.WeavingSymbols;
using MethodAttributes = System.Reflection.MethodAttributes;
using Visibility = PostSharp.Reflection.Visibility;

internal class InterfaceIntroductionTransformation : StructuralTransformation
{
    /// <summary>
    /// Asks to be ordered before any transformation of the same aspect instance that has the
    /// "MemberIntroduction" effect; both conditions must hold because they are joined by an
    /// AndDependencyCondition.
    /// </summary>
    public InterfaceIntroductionTransformation(AspectWeaver aspectWeaver)
      : base(aspectWeaver)
    {
        this.Effects.Add("InterfaceIntroduction");

        this.Dependencies.Add(new AspectDependency(
         AspectDependencyAction.Order,
         AspectDependencyPosition.Before,
         new AndDependencyCondition(
          new SameAspectInstanceDependencyCondition(),
          new AspectEffectDependencyCondition("MemberIntroduction"))));
    }

    /// <summary>
    /// The arguments go unchanged to the public instance constructor, which also stores the
    /// implementation field the forwarding methods load.
    /// </summary>
    public AspectWeaverTransformationInstance CreateTransformation(
     AspectWeaverInstance _aspectWeaver, InterfaceOverrideDescriptor[] _introducedInterfaces,
     IField _implementationField,
     SymJoinPointAttributes _symAttributes)
    {
        return new InterfaceIntroductionInstance(this, _aspectWeaver, _introducedInterfaces,
         _implementationField, _symAttributes);
    }

    /// <summary>
    /// Fixed text for the transformation as a whole; InterfaceIntroductionInstance overrides this
    /// with the actual interface names.
    /// </summary>
    public override string GetDisplayName(MethodSemantics _semantics)
    {
        return "Introduces interfaces";
    }

    protected class InterfaceIntroductionInstance : StructuralTransformationInstance
    {
        /// <summary>
        /// Used in IntroduceInterface and AddMethods to reach the project module into which types
        /// and methods are translated.
        /// </summary>
        private readonly InterfaceIntroductionTransformation Parent;
        private InterfaceOverrideDescriptor[] introducedInterfaces;
        private IField implementationFieldRef;
        /// <summary>
        /// Per-interface effect strings computed in the constructor; they feed HasEffect and keep
        /// one commute condition per distinct interface.
        /// </summary>
        private readonly Set<string> addedEffects = new Set<string>();

        /// <summary>
        /// Chains to the three-argument constructor first, so the implementation field is still
        /// unset while that constructor computes effects; that code does not read it.
        /// </summary>
        public InterfaceIntroductionInstance(InterfaceIntroductionTransformation parent,
         AspectWeaverInstance aspectWeaverInstance, InterfaceOverrideDescriptor[] introducedInterfaces,
         IField implementationFieldRef,
         SymJoinPointAttributes symJoinPointAttributes)
         : this(parent, aspectWeaverInstance, introducedInterfaces, symJoinPointAttributes)
        {
            this.SetImplementationField(implementationFieldRef);
        }

        /// <summary>
        /// Takes the symbol attributes from the weaver instance and leaves the implementation field
        /// unset, so a derived class using it is expected to call SetImplementationField before
        /// Implement, which loads that field.
        /// </summary>
        protected InterfaceIntroductionInstance(InterfaceIntroductionTransformation parent,
         AspectWeaverInstance aspectWeaverInstance, InterfaceOverrideDescriptor[] introducedInterfaces)
         : this(parent, aspectWeaverInstance, introducedInterfaces,
         aspectWeaverInstance.GetWeavingSymbolAttributes())
        {
        }

        protected InterfaceIntroductionInstance(InterfaceIntroductionTransformation parent,
         AspectWeaverInstance aspectWeaverInstance, InterfaceOverrideDescriptor[] introducedInterfaces,
         SymJoinPointAttributes symJoinPointAttributes)
         : base(parent, aspectWeaverInstance, symJoinPointAttributes)
        {
            // Parent is needed later to reach the module through its AspectInfrastructureTask.
            this.Parent = parent;
            this.SetIntroducedInterfaces(introducedInterfaces);

            // Add edges to the graph of tranformations.
            List<AspectDependencyCondition> conditions = new List<AspectDependencyCondition>();
            // One builder is reused for every interface name and cleared with Length = 0 before
            // each use.
            StringBuilder builder = new StringBuilder();
            foreach (var info in introducedInterfaces)
            {
                foreach (ITypeSignature introducedInterface in info.ImplementedInterfaces)
                {
                    builder.Length = 0;

                    // The interface signature is mapped through the target's declaring type
                    // generic context, so generic parameters in it are replaced by that context,
                    // then written as a symbol-file reflection name from which the effect string
                    // is built.
                    introducedInterface.MapGenericArguments(
                     aspectWeaverInstance.TargetElement.ParentType
                      .GetGenericContext(GenericContextOptions.None).Translate(introducedInterface.Module))
                     .WriteReflectionName(builder, ReflectionNameOptions.SymFile);

                    string effect = StandardEffects.GetInterfaceIntroductionEffect(builder.ToString());

                    // AddIfAbsent is true only the first time an effect is seen, so an interface
                    // listed in two descriptors yields one effect and one condition.
                    if (this.addedEffects.AddIfAbsent(effect))
                        conditions.Add(new NotDependencyCondition(new AspectEffectDependencyCondition(effect)));
                }
            }

            // With no implemented interfaces no Commute dependency is added, so no empty And
            // condition is built.
            if (conditions.Count > 0)
            {
                // The instance may commute with any transformation that has none of the listed
                // interface-introduction effects; one that introduces the same interface stays
                // ordered.
                this.AddDependency(new AspectDependency(
                 AspectDependencyAction.Commute,
                 new AndDependencyCondition(conditions.ToArray())));
            }
        }

        public override string GetDisplayName(MethodSemantics _semantics)
        {
            StringBuilder name = new StringBuilder();
            // The plural is chosen by descriptor count, e.g. two descriptors give "Introduces
            // interfaces A, B" and one gives "Introduces interface A".
            name.Append(this.GetIntroducedInterfaces().Length > 1
             ? "Introduces interfaces "
             : "Introduces interface ");

            for (int i = 0; i < this.GetIntroducedInterfaces().Length; i++)
            {
                if (i > 0)
                    name.Append(", ");

                name.Append(GetIntroducedInterfaces()[i].ResolveInterfaceType);
            }

            return name.ToString();
        }


        /// <summary>
        /// The target element is cast to a type definition, since interfaces are added to a type.
        /// </summary>
        public override void Implement(TransformationContext _context)
        {
            TypeDefDeclaration targetType = (TypeDefDeclaration)_context.TargetElement;

            // Summed by AddMethods over every interface method it visits, including inherited
            // interfaces.
            int linesOfCodeAvoided = 0;
            StringBuilder introducedText = new StringBuilder();
            StringBuilder introducedProtectedText = new StringBuilder();
            // Shared by every descriptor and compared with TypeComparer, so an interface reached
            // twice, directly or as a base interface, is implemented only once.
            Set<ITypeSignature> introducedEffects = new Set<ITypeSignature>(8, TypeComparer.GetInstance());

            foreach (InterfaceOverrideDescriptor info in this.GetIntroducedInterfaces())
            {
                // Descriptors with IsOverrideRequired set are skipped entirely by this method.
                if (info.IsOverrideRequired)
                    continue;
                
                this.IntroduceInterface(targetType, info, introducedEffects, introducedText, ref linesOfCodeAvoided);
            }

            SymJoinPointAttributes attributes = this.SymJoinPointAttributes;
            // A join point is recorded only when AddMethods actually introduced something; if
            // every interface was skipped or already implemented, no join point is added.
            if (introducedText.Length > 0 || introducedProtectedText.Length > 0)
            {
                // Values already present on the attributes are kept; only missing ones are filled
                // in.
                if (!(attributes.LinesOfCodeAvoided.HasValue))
                    attributes.LinesOfCodeAvoided = linesOfCodeAvoided;

                if (attributes.Description == null)
                {
                    StringBuilder description = new StringBuilder("Introduces ");
                    if (introducedText.Length > 0)
                    {
                        description.Append("interface(s) ");
                        description.Append(introducedText);
                        if (introducedProtectedText.Length > 0)
                            description.Append(" and ");
                    }

                    if (introducedProtectedText.Length > 0)
                    {
                        description.Append("protected interface(s) ");
                        description.Append(introducedProtectedText);
                    }

                    attributes.Description = description.ToString();
                }

                this.AddSymJoinPoint(_context, attributes);
            }
        }

        /// <summary>
        /// Checks one top-level interface, then hands off to AddMethods, and adds the interface to
        /// the target's implementation list after its methods exist.
        /// </summary>
        private void IntroduceInterface(TypeDefDeclaration _target, InterfaceOverrideDescriptor _interfaceInfo,
         Set<ITypeSignature> _introducedEffects, StringBuilder _introducedText, ref int linesOfCodeAvoided)
        {
            ModuleDeclaration module = this.Parent.AspectInfrastructureTask.Project.Module;
            // The descriptor's interface type is translated into the project module so it can be
            // compared with and attached to the target type.
            IType interfaceType = module.GetType(_interfaceInfo.InterfaceType.TranslateType(module));

            if (_introducedEffects.Contains(interfaceType))
            {
                // the interface is already introduced by another introduction advice. Exit and do nothing.
                return;
            }

            // A type that already implements the interface is left unchanged; the LA0004 error is
            // written only when OverrideAction is Fail.
            if (_target.IsAssignableTo(interfaceType))
            {
                // the type already implements the interface.
                if (_interfaceInfo.OverrideAction == InterfaceOverrideAction.Fail)
                {
                    Diagnostics2.Messages.Write((MessageLocation)_target, SeverityType.Error, "LA0004", interfaceType, _target);
                }
                return;
            }

            // Add interface methods.
            this.AddMethods(_target, interfaceType, interfaceType,
             _interfaceInfo.AncestorOverrideAction,
             _introducedEffects, _introducedText, ref linesOfCodeAvoided);

            // Add explicit interface implementation.
            _target.InterfaceImplementations.Add(interfaceType);
        }

        /// <summary>
        /// Recursive: emits forwarders for _interfaceType, then descends into its base interfaces;
        /// _introducedInterfaceType stays the top-level interface for diagnostics, and _action is
        /// the ancestor override action, since the top-level type was already checked by the
        /// caller.
        /// </summary>
        private void AddMethods(TypeDefDeclaration _target, IType _introducedInterfaceType, IType _interfaceType,
         InterfaceOverrideAction _action, Set<ITypeSignature> _introducedEffects, 
         StringBuilder _introducedText, ref int _linesOfCodeAvoided)
        {
            // If the interface is already implemented in the target type, then exit
            // without doing anything.
            if (_target.IsAssignableTo(_interfaceType))
            {
                // LA0005 names the top-level interface, the target and the base interface the
                // target already implements.
                if (_action == InterfaceOverrideAction.Fail)
                {
                    Diagnostics2.Messages.Write((MessageLocation)_target, SeverityType.Error, "LA0005", _introducedInterfaceType, _target,
                     _interfaceType);
                }
                return;
            }

            // The interface is marked before its methods and bases are processed, so a base
            // interface reached along two paths is not handled twice.
            _introducedEffects.Add(_interfaceType);
            if (_introducedText.Length > 0)
                _introducedText.Append(", ");

            // Names are appended without namespace and separated by commas, e.g. "IFoo, IBar", and
            // reused in the join point description.
            _interfaceType.WriteReflectionName(_introducedText, ReflectionNameOptions.SkipNamespace);

            // One instruction writer serves every method body; each sequence is attached before
            // emitting and detached after the ret.
            using (InstructionWriter writer = InstructionWriter.GetInstance())
            {
                ModuleDeclaration module = this.Parent.AspectInfrastructureTask.Project.Module;
                TypeDefDeclaration interfaceTypeDef = _interfaceType.GetTypeDefinition(BindingOptions.Default);

                foreach (MethodDefDeclaration interfaceMethod in interfaceTypeDef.Methods)
                {
                    // Two lines are counted per interface method, even when it is skipped below,
                    // e.g. three methods plus a two-method base interface give 10.
                    _linesOfCodeAvoided += 2;

                    // The method is resolved through _interfaceType, which may be a generic
                    // instance, so the reference carries its type arguments.
                    IMethod interfaceMethodRef = _interfaceType.Methods.GetMethod(
                     interfaceMethod.Name,
                     interfaceMethod.Translate(module),
                     BindingOptions.Default);

                    IMethod interfaceMethodSpecRef;
                    // A generic method is instantiated with the method-level generic parameters
                    // !!0..!!n-1, so the call forwards the explicit method's own type arguments.
                    if (interfaceMethod.IsGenericDefinition)
                    {
                        // We need to translate the method signature to the target module.
                        interfaceMethodSpecRef = ((IGenericMethodDefinition)interfaceMethodRef).MethodSpecs.
                         GetGenericInstance(
                          module.Cache.GetGenericParameterArray(interfaceMethod.GenericParameters.Count,
                           GenericParameterKind.Method), true);
                    }
                    else
                    {
                        interfaceMethodSpecRef = interfaceMethodRef;
                    }

                    // Do not introduce the method if this aspect instance already introduced a public
                    // implicit override in this class.
                    GenericMethodReference overriddenMethod = interfaceMethod.FindOverride(_target, false);
                    // The forwarder is skipped only when an override already exists that is
                    // public, instance, virtual, declared on the target itself and tagged as
                    // introduced for this same weaver instance; in every other case an explicit
                    // method is emitted.
                    if (overriddenMethod == null || overriddenMethod.Method.Visibility != Visibility.Public ||
                     overriddenMethod.Method.IsStatic || !overriddenMethod.Method.IsVirtual ||
                     overriddenMethod.Method.DeclaringType != _target ||
                     overriddenMethod.Method.GetTag<object>(MemberIntroducer.IntroducedInterfaceOwner) !=
                     (object)AspectWeaverInstance)
                    {
                        // The name is prefixed with the interface's string form, as for explicit
                        // implementations, so it cannot clash with a member of the same name.
                        string methodName = _interfaceType + "." + interfaceMethod.Name;
                        MethodDefDeclaration explicitMethod = new MethodDefDeclaration
                        {
                            Name = methodName
                        };
                        _target.Methods.Add(explicitMethod);

                        CompilerGeneratedAttributeHelper.AddAttributes(explicitMethod);
                        // Private, final, virtual and newslot form an explicit implementation; the
                        // InterfaceImplementations entry ties it to the interface method.
                        explicitMethod.Attributes = MethodAttributes.Final | MethodAttributes.HideBySig
                         | MethodAttributes.NewSlot | MethodAttributes.Private | MethodAttributes.Virtual;
                        explicitMethod.InterfaceImplementations.Add(interfaceMethodRef);

                        // Add generic parameters.
                        foreach (GenericParameterDeclaration sourceParameter in interfaceMethod.GenericParameters)
                        {
                            // Generic parameters are cloned into the module and their constraints
                            // translated, so the explicit method matches the interface method's
                            // generic shape.
                            GenericParameterDeclaration genericParameterDeclaration = sourceParameter.Clone(module);
                            explicitMethod.GenericParameters.Add(genericParameterDeclaration);

                            foreach (GenericParameterConstraintDeclaration constraintDeclaration in
                             sourceParameter.Constraints)
                            {
                                genericParameterDeclaration.Constraints.Add(
                                 constraintDeclaration.ConstraintType.TranslateType(module));
                            }
                        }

                        // Maps the interface's type arguments and the method's generic parameters
                        // onto the new method's parameters, used for parameter and return types.
                        GenericMap parameterMap = new GenericMap(module,
                         _interfaceType.GetGenericContext(GenericContextOptions.None),
                         explicitMethod.GenericParameters).Translate(module);

                        MethodBodyDeclaration methodBody = explicitMethod.MethodBody;
                        InstructionBlock block = methodBody.CreateInstructionBlock();
                        methodBody.RootInstructionBlock = block;

                        InstructionSequence sequence = methodBody.CreateInstructionSequence();
                        block.AddInstructionSequence(sequence, NodePosition.After, null);

                        // The body is: ldarg.0, ldfld of the implementation field, an optional
                        // castclass, ldarg for each parameter, callvirt of the interface method,
                        // ret.
                        writer.AttachInstructionSequence(sequence);

                        // Push the 'this' pointer.
                        writer.EmitInstruction(OpCodeNumber.Ldarg_0);

                        // Push the instance.
                        writer.EmitInstructionField(OpCodeNumber.Ldfld, this.GetImplementationField());
                        EmitCastIfNecessary(writer, this.GetImplementationField().FieldType,
                         _interfaceType);

                        // Push parameters.
                        for (int i = 0; i < interfaceMethod.Parameters.Count; i++)
                        {
                            // Each parameter is cloned with its mapped type and added before its
                            // ldarg is emitted, so the instruction refers to the new method's own
                            // parameter.
                            ParameterDeclaration originalParameter = interfaceMethod.Parameters[i];
                            ITypeSignature parameterTypeSignature = originalParameter.ParameterType.TranslateType(module)
                             .MapGenericArguments(parameterMap);
                            ParameterDeclaration explicitParameter = originalParameter.Clone(module,
                             parameterTypeSignature);
                            explicitMethod.Parameters.Add(explicitParameter);

                            writer.EmitInstructionParameter(OpCodeNumber.Ldarg, explicitParameter);
                        }

                        // Set the result parameter (the translated type may be null if it is generic).
                        explicitMethod.ReturnParameter = new ParameterDeclaration
                        {
                            Attributes = interfaceMethod.ReturnParameter.Attributes
                        };
                        if (interfaceMethod.ReturnParameter.ParameterType != null)
                        {
                            explicitMethod.ReturnParameter.ParameterType = interfaceMethod.ReturnParameter
                             .ParameterType.TranslateType(module)
                             .MapGenericArguments(parameterMap);
                        }

                        // Emit the call
                        writer.EmitInstructionMethod(OpCodeNumber.Callvirt, interfaceMethodSpecRef);
                        // Whatever callvirt leaves on the stack is returned directly; void methods
                        // return nothing.
                        writer.EmitInstruction(OpCodeNumber.Ret);
                        writer.DetachInstructionSequence();
                    }
                }

                // Add included interfaces.
                foreach (InterfaceImplementationDeclaration interfaceImplementation in interfaceTypeDef.InterfaceImplementations)
                {
                    // Base interfaces of the interface definition are mapped through the current
                    // interface's context, e.g. a base ICollection<T> of IList<string> becomes
                    // ICollection<string>.
                    ITypeSignature implementedInterface = interfaceImplementation.ImplementedInterface
                     .TranslateType(module);

                    ITypeSignature plainImplementedInterfaceSignature = implementedInterface.MapGenericArguments(
                     _interfaceType.GetGenericContext(GenericContextOptions.None));
                    // A mapped signature that is not already a type, such as a generic instance,
                    // is looked up in the module's type specifications.
                    IType plainImplementedInterface = plainImplementedInterfaceSignature as IType ??
                     module.TypeSpecs.GetBySignature(plainImplementedInterfaceSignature, true);

                    if (!_introducedEffects.Contains(plainImplementedInterface))
                    {
                        // Recursion goes only into base interfaces not yet handled, with the same
                        // shared set, text and line counter.
                        this.AddMethods(_target, _introducedInterfaceType, plainImplementedInterface, _action,
                         _introducedEffects, _introducedText, ref _linesOfCodeAvoided);
                    }
                }
            }
        }

        /// <summary>
        /// castclass is emitted only when the field's declared type is not assignable to the
        /// interface, e.g. a field typed object needs a cast while a field typed as the interface
        /// does not.
        /// </summary>
        private static void EmitCastIfNecessary(InstructionWriter _writer, ITypeSignature _fieldType,
         ITypeSignature _implementedInterface)
        {
            if (!(_fieldType.IsAssignableTo(_implementedInterface)))
                _writer.EmitInstructionType(OpCodeNumber.Castclass, _implementedInterface);
        }

        /// <summary>
        /// Besides the base effects, each per-interface effect from the constructor is reported,
        /// which the Commute dependency conditions test.
        /// </summary>
        public override bool HasEffect(string _aspectEffect)
        {
            return base.HasEffect(_aspectEffect) || this.addedEffects.Contains(_aspectEffect);
        }

        protected InterfaceOverrideDescriptor[] GetIntroducedInterfaces()
        {
            return introducedInterfaces;
        }

        private void SetIntroducedInterfaces(InterfaceOverrideDescriptor[] value)
        {
            introducedInterfaces = value;
        }

        protected IField GetImplementationField()
        {
            return implementationFieldRef;
        }

        /// <summary>
        /// Implement loads this field in every forwarding method, so it must be set before
        /// Implement runs.
        /// </summary>
        protected void SetImplementationField(IField value)
        {
            implementationFieldRef = value;
        }
    }
}
