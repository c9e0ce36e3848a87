using PostSharp.Aspects.Internals.StateMachine;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration
{
    // Written from its caller (MethodBodyTransformationPipeline, which puts it after the state-machine-aware advices of a
    // method returning an enumerable or an enumerator), with InjectEnumerableKickoffTransformation and
    // InjectAsyncMoveNextTransformation as the other ends.

    /// <summary>
    /// Writes the step of the generated iterator's <c>MoveNext</c> (<see cref="InjectEnumerableKickoffTransformation"/>):
    /// it advances the enumerator of the method's original body (<c>MoveNextTarget</c> of
    /// <see cref="BaseGeneratedIteratorStateMachine{T}"/>, which sets the yielded value), sets the flow variable (0: an
    /// element was yielded, 1: the enumeration is finished) and the return value of <c>MoveNext</c>, and redirects the
    /// transformations that follow (the original body) to the copy of the method that the state machine calls.
    /// </summary>
    internal class InjectEnumerableMoveNextTransformation
    {
        private readonly Assets assets;

        public InjectEnumerableMoveNextTransformation( AspectInfrastructureTask task )
        {
            ModuleDeclaration module = task.Project.Module;
            this.assets = module.Cache.GetItem( () => new Assets( module ) );
        }

        public IMethodBodyTransformationInstance CreateInstance() => new TransformationInstance( this );

        private class TransformationInstance : IMethodBodyTransformationInstance
        {
            private readonly InjectEnumerableMoveNextTransformation parent;

            public TransformationInstance( InjectEnumerableMoveNextTransformation parent )
            {
                this.parent = parent;
            }

            public MethodBodyTransformationOptions GetOptions( MetadataDeclaration originalTargetElement, MethodSemantics semantic )
                => MethodBodyTransformationOptions.None;

            public void Implement( MethodBodyTransformationContext context )
            {
                StateMachineTransformationContext stateMachine = context.StateMachine;
                IMethod moveNextTargetMethod = this.parent.assets.MoveNextTargetMethod.GetGenericInstance( stateMachine.ElementMapWithinStateMachine );

                InstructionBlock block = context.InstructionBlock;
                InstructionSequence yieldedSequence = block.AddInstructionSequence( null, NodePosition.After );
                InstructionSequence finishedSequence = block.AddInstructionSequence( null, NodePosition.After );

                using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                {
                    // if ( this.MoveNextTarget() ) { flow = 0; return true; } else { flow = 1; return false; }
                    writer.AttachInstructionSequence( yieldedSequence );
                    writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
                    writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    writer.EmitInstructionMethod( OpCodeNumber.Call, moveNextTargetMethod );
                    writer.EmitBranchingInstruction( OpCodeNumber.Brfalse, finishedSequence );
                    writer.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, stateMachine.FlowVariable );
                    writer.EmitInstruction( OpCodeNumber.Ldc_I4_1 );
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, context.ReturnValueVariable );
                    writer.EmitBranchingInstruction( OpCodeNumber.Br, context.LeaveBranchTarget );
                    writer.DetachInstructionSequence();

                    writer.AttachInstructionSequence( finishedSequence );
                    writer.EmitInstruction( OpCodeNumber.Ldc_I4_1 );
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, stateMachine.FlowVariable );
                    writer.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, context.ReturnValueVariable );
                    writer.EmitBranchingInstruction( OpCodeNumber.Br, context.LeaveBranchTarget );
                    writer.DetachInstructionSequence();
                }

                // The original body goes to the copied method that the state machine's target call runs.
                context.AddRedirection( stateMachine.EnumerableTerminatingRedirection );
            }
        }

        private class Assets
        {
            public readonly IGenericMethodDefinition MoveNextTargetMethod;

            public Assets( ModuleDeclaration module )
            {
                ITypeSignature baseStateMachine = module.FindType( typeof(BaseGeneratedIteratorStateMachine<>) );
                this.MoveNextTargetMethod = module.FindMethod( baseStateMachine, "MoveNextTarget" );
            }
        }
    }
}
