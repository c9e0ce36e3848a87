/*
 * Makes a public void aspect method get called from the type initialization code of the type
 * declaring the aspect's target, in the OnInstanceConstructed scope. The method may take a single
 * [This]-bound parameter. The group accepts advice parameters and registers one client per aspect
 * instance, with dependencies and priority taken from that instance. When emitting, the client
 * loads the aspect instance field for instance methods and pushes argument 0 for a [This]
 * parameter after checking type compatibility. It then calls the advice method instantiated in the
 * aspect type's generic context.
 */
using System.Collections.Generic;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver.AdviceParameterBindings;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.AspectWeaver.JoinPoints;
using PostSharp.Sdk.AspectWeaver.JoinPoints.ConstructionJoinPoints;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers;

internal sealed class OnInstanceConstructedAdviceWeaver : AdviceWeaver
{
    protected override AdviceGroup CreateAdviceGroup()
        => new OnInstanceConstructedAdviceGroup(this);

    public override bool ValidateAdvice( AdviceInfo adviceInfo )
    {
        // Base validation runs first and its failure ends the checks; the method must then return
        // void (LA0142) and be public (LA0087); parameters are checked only while emitting.
        var validationResult = base.ValidateAdvice(adviceInfo);

        if (!validationResult)
        {
            return false;
        }

        var annotation = adviceInfo.Annotation;
        var method = (MethodDefDeclaration) annotation.TargetElement;

        if (!method.ReturnParameter.ParameterType.IsIntrinsic(IntrinsicType.Void))
        {
            AspectWeaverMessageSource.Instance.Write(method, SeverityType.Error, "LA0142", method);
            return false;
        }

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

    private class OnInstanceConstructedAdviceGroup : AdviceGroup
    {
        private MethodDefDeclaration onInstanceConstructedMethod;

        public OnInstanceConstructedAdviceGroup( AdviceWeaver parent ) : base( parent )
        {
            // Lets the master advice carry parameter bindings, which PushSlimAdviceArguments reads
            // when emitting.
            this.SupportsAdviceParameters = true;
        }

        protected override void Initialize()
        {
            base.Initialize();
            // Only the master advice's method is called by this group's clients.
            this.onInstanceConstructedMethod = (MethodDefDeclaration) this.MasterAdvice.TargetElement;
        }

        public override void ProvideTransformations(
            AspectWeaverInstance aspectWeaverInstance,
            AspectWeaverTransformationAdder adder )
        {
            // One client per aspect instance, registered on the type definition declaring the
            // aspect's target in the OnInstanceConstructed scope.
            this.AdviceWeaver.AspectWeaver.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(
                aspectWeaverInstance.TargetElement.ParentType.GetTypeDefinition(),
                new OnInstanceConstructedTypeInitializationClient( this, aspectWeaverInstance ),
                TypeInitializationClientScopes.OnInstanceConstructed);
        }

        private class OnInstanceConstructedTypeInitializationClient :
            ITypeInitializationClient,
            IAspectDependencyObject,
            IAspectInstanceAwareDependencyObject,
            IPriorityAwareDependencyObject
        {
            private readonly OnInstanceConstructedAdviceGroup parent;
            private readonly AspectWeaverInstance aspectWeaverInstance;

            public OnInstanceConstructedTypeInitializationClient(
                OnInstanceConstructedAdviceGroup parent,
                AspectWeaverInstance aspectWeaverInstance )
            {
                this.parent = parent;
                this.aspectWeaverInstance = aspectWeaverInstance;
            }

            bool IAspectDependencyObject.HasEffect( string effect ) => false;

            /// <summary>
            /// Dependencies are exactly the aspect instance's type-level list, with no role of its
            /// own; the client reports no effects and is not commutative.
            /// </summary>
            IList<AspectDependency> IAspectDependencyObject.Dependencies => this.aspectWeaverInstance.TypeLevelDependencies;

            string IAspectDependencyObject.GetDisplayName() => this.parent.onInstanceConstructedMethod.GetDisplayName();

            bool IAspectDependencyObject.IsCommutative => false;

            void ITypeInitializationClient.Emit(
                InstructionWriter writer,
                InstructionBlock block,
                TypeInitializationClientScopes scope )
            {
                // Instructions go into a new sequence appended to the block, with the writer
                // attached until the call is emitted.
                var sequence = block.AddInstructionSequence();
                writer.AttachInstructionSequence(sequence);

                // Stack order follows the call: the receiver for an instance advice method first,
                // then any [This] argument.
                if (!this.parent.onInstanceConstructedMethod.IsStatic)
                {
                    // Push the aspect instance.
                    this.aspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(writer);
                }

                MethodDefDeclaration targetMethodDef = block.MethodBody.Method;
                this.PushSlimAdviceArguments( writer, targetMethodDef );

                // Closing the method over the aspect type's generic context makes a method of a
                // generic aspect class be called on its actual instantiation; it is then
                // translated into the module of the body being written.
                var methodToCall = this.parent.onInstanceConstructedMethod.GetGenericInstance(
                        this.aspectWeaverInstance.AspectType.GetGenericContext())
                    .TranslateMethod(block.MethodBody.Module);

                writer.EmitInstructionMethod(this.parent.onInstanceConstructedMethod.GetCallOpCode(), methodToCall);

                writer.DetachInstructionSequence();
            }

            private void PushSlimAdviceArguments( InstructionWriter writer, MethodDefDeclaration targetMethodDef )
            {
                var targetType = targetMethodDef.DeclaringType;

                // Push parameters.
                if (this.parent.MasterAdvice.HasParameter)
                {
                    // Without parameters nothing is pushed, and null bindings are skipped.
                    foreach (var adviceParameter in this.parent.MasterAdvice.GetParameters())
                    {
                        if (adviceParameter == null) continue;

                        // This
                        if (adviceParameter is ThisAdviceParameterBinding)
                        {
                            // The declaring type of the method holding the block must be
                            // assignable to the [This] parameter's type, translated into that
                            // type's module; otherwise an AssertionFailedException names both
                            // types.
                            if (!targetType.IsAssignableTo(adviceParameter.Parameter.ParameterType.TranslateType(targetType.Module)))
                            {
                                throw new AssertionFailedException(string.Format(
                                    "Type '{0}' cannot be assigned to a parameter of type '{1}'.",
                                    targetType, adviceParameter.Parameter.ParameterType));
                            }

                            // Argument 0 of the method holding the block is passed as the [This]
                            // value.
                            writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                        }
                        else
                        {
                            // Any binding other than [This] stops weaving with an
                            // AssertionFailedException.
                            throw new AssertionFailedException(
                                "Methods annotated with [OnInstanceConstructedAdvice] must have no parameters, or only one parameter annotated with [This].");
                        }
                    }
                }
            }

            bool ITypeInitializationClient.IsBeforeFieldInitSupported => true;

            AspectWeaverInstance IAspectInstanceAwareDependencyObject.AspectWeaverInstance => this.aspectWeaverInstance;

            int IPriorityAwareDependencyObject.Priority => this.aspectWeaverInstance.Priority;
        }
    }
}
