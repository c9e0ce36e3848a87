/*
 * Makes an aspect method that takes one AspectInitializationReason and returns void get called
 * from the instance initialization code of the type declaring the aspect's target. Initialize
 * resolves the reason type that ValidateAdvice compares against, so it has to run before
 * validation. For each aspect instance, the group registers a client with the type initialization
 * manager. That client supplies the ordering dependencies and priority, and emits IL that loads
 * the aspect instance field for instance methods, loads argument 1 and calls the advice method.
 */
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.AspectWeaver.JoinPoints.ConstructionJoinPoints;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.InstructionBlocks;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers;

internal sealed class InitializeAspectInstanceAdviceWeaver : AdviceWeaver
{
    private IType aspectInitializeReasonType;

    protected override void Initialize()
    {
        base.Initialize();
        // ValidateAdvice compares the advice method's only parameter against this resolved type,
        // so this must be set before validation.
        this.aspectInitializeReasonType = this.AspectWeaver.Module.Cache.GetType(typeof(AspectInitializationReason));
    }

    protected override AdviceGroup CreateAdviceGroup()
        => new InitializeAspectInstanceAdviceGroup(this);

    public override bool ValidateAdvice(AdviceInfo adviceInfo)
    {
        var validationResult = base.ValidateAdvice(adviceInfo);

        if (!validationResult)
        {
            return false;
        }

        var annotation = adviceInfo.Annotation;
        var method = (MethodDefDeclaration) annotation.TargetElement;

        // The advice method needs exactly one parameter of the AspectInitializationReason type and
        // a void return; any mismatch reports LA0143 on the method, e.g. a method taking
        // (AspectInitializationReason, int) fails on the count.
        if (method.Parameters.Count != 1 ||
            !method.ReturnParameter.ParameterType.IsIntrinsic(IntrinsicType.Void) ||
            !method.Parameters[0].ParameterType.Equals(this.aspectInitializeReasonType))
        {
            AspectWeaverMessageSource.Instance.Write(method, SeverityType.Error, "LA0143", method);
            return false;
        }

        // Only public advice methods pass; the error names the advice attribute type and the
        // target.
        if (method.Visibility != Visibility.Public)
        {
            AspectWeaverMessageSource.Instance.Write(
                annotation,
                SeverityType.Error,
                "LA0087",
                annotation.Value.Constructor.DeclaringType.Name,
                annotation.TargetElement);
            return false;
        }

        return true;
    }

    private class InitializeAspectInstanceAdviceGroup : AdviceGroup
    {
        private MethodDefDeclaration adviceMethod;

        public InitializeAspectInstanceAdviceGroup(AdviceWeaver parent) : base(parent)
        {
        }

        protected override void Initialize()
        {
            base.Initialize();
            this.adviceMethod = (MethodDefDeclaration) this.MasterAdvice.TargetElement;
        }

        public override void ProvideTransformations(
            AspectWeaverInstance aspectWeaverInstance,
            AspectWeaverTransformationAdder adder)
        {
            // One client per aspect instance, registered on the type definition declaring the
            // aspect's target in instance scope, so the call lands in that type's instance
            // initialization code.
            this.AdviceWeaver.AspectWeaver.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(
                aspectWeaverInstance.TargetElement.ParentType.GetTypeDefinition(),
                new InitializeAspectInstanceTypeInitializationClient( this, aspectWeaverInstance ),
                TypeInitializationClientScopes.Instance);
        }

        private sealed class InitializeAspectInstanceTypeInitializationClient :
            ITypeInitializationClient,
            IAspectDependencyObject,
            IAspectInstanceAwareDependencyObject,
            IPriorityAwareDependencyObject
        {
            private readonly InitializeAspectInstanceAdviceGroup parent;
            private readonly AspectWeaverInstance aspectWeaverInstance;

            private readonly AspectDependency[] dependencies;

            /// <summary>
            /// Shared by every client: the first entry provides the InitializeAspectInstanceAdvice
            /// role, the second orders the client after the same aspect instance's system
            /// initialization, user initialization or instantiation.
            /// </summary>
            private static readonly AspectDependency[] staticDependencies = 
            [
                new ProvideAspectRoleDependency( "InitializeAspectInstanceAdvice" ),
                new AspectDependency(
                    AspectDependencyAction.Order,
                    AspectDependencyPosition.After,
                    new AndDependencyCondition(
                        new SameAspectInstanceDependencyCondition(),
                        new OrDependencyCondition(
                            new AspectRoleDependencyCondition("AspectSystemInitialization"),
                            new AspectRoleDependencyCondition("AspectUserInitialization"),
                            new AspectRoleDependencyCondition("AspectInstantiation"))))
            ];

            public InitializeAspectInstanceTypeInitializationClient(
                InitializeAspectInstanceAdviceGroup parent,
                AspectWeaverInstance aspectWeaverInstance)
            {
                this.parent = parent;
                this.aspectWeaverInstance = aspectWeaverInstance;

                // Static entries come first, then the instance's type-level ones; with 2 static
                // and 3 type-level entries the array has 5 slots, statics at 0 and 1, type-level
                // at 2 to 4.
                this.dependencies = new AspectDependency[staticDependencies.Length + aspectWeaverInstance.TypeLevelDependencies.Count];
                staticDependencies.CopyTo(this.dependencies, 0);
                aspectWeaverInstance.TypeLevelDependencies.CopyTo( this.dependencies, staticDependencies.Length );
            }

            /// <summary>
            /// Reports no effects and is not commutative; its display name is the advice method's.
            /// </summary>
            bool IAspectDependencyObject.HasEffect(string effect) => false;

            IList<AspectDependency> IAspectDependencyObject.Dependencies => this.dependencies;

            string IAspectDependencyObject.GetDisplayName() => this.parent.adviceMethod.GetDisplayName();

            bool IAspectDependencyObject.IsCommutative => false;

            void ITypeInitializationClient.Emit(
                InstructionWriter writer,
                InstructionBlock block,
                TypeInitializationClientScopes scope)
            {
                // Instructions go into a new sequence appended to the block, with the writer
                // attached only until the call is emitted.
                var sequence = block.AddInstructionSequence();
                writer.AttachInstructionSequence(sequence);

                // An instance advice method needs the aspect instance as receiver, pushed before
                // the argument; a static one gets only the argument.
                if (!this.parent.adviceMethod.IsStatic)
                {
                    // Push the aspect instance.
                    this.aspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(writer);
                }

                // Argument 1 of the method holding the block is passed as the advice's
                // AspectInitializationReason argument, so the call relies on that position holding
                // the reason.
                writer.EmitInstruction(OpCodeNumber.Ldarg_1);
                
                // The call opcode comes from the advice method, whose reference is translated into
                // the module owning the body being written.
                writer.EmitInstructionMethod(
                    this.parent.adviceMethod.GetCallOpCode(),
                    this.parent.adviceMethod.Translate(block.MethodBody.Module));

                writer.DetachInstructionSequence();
            }

            bool ITypeInitializationClient.IsBeforeFieldInitSupported => true;

            AspectWeaverInstance IAspectInstanceAwareDependencyObject.AspectWeaverInstance => this.aspectWeaverInstance;

            int IPriorityAwareDependencyObject.Priority => this.aspectWeaverInstance.Priority;
        }
    }
}
