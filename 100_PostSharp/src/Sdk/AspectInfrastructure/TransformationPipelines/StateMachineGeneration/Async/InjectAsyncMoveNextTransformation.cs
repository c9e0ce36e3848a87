/*
 * Writes the MoveNext logic of a generated async state machine: it calls a newly created target
 * method that returns a task, awaits that task with a Task or Task<T> awaiter, and reports the
 * outcome in a flow variable. Implement reads the state machine's variables from the context and
 * adds an awaiter field to the state machine type. It then emits seven instruction sequences that
 * either make the call or resume after a suspension. The flow variable is set to 2 when the target
 * returned null, 1 after GetResult, and 0 when the awaiter was stored to wait. A redirection to
 * the new target method lets later code fill in its body.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration.Async;

internal class InjectAsyncMoveNextTransformation
{
    private readonly Assets assets;
    /// <summary>
    /// Kept so a canonical mapping can be built for the new target method at the end of Implement.
    /// </summary>
    private readonly AspectInfrastructureTask aspectInfrastructureTask;

    public InjectAsyncMoveNextTransformation( AspectInfrastructureTask task )
    {
        var module = task.Project.Module;
        // Assets come from the module's cache through a factory, so the Task and awaiter lookups
        // are tied to the module and not to each method body.
        this.assets = module.Cache.GetItem( () => new Assets( module ) );

        this.aspectInfrastructureTask = task;
    }

    public IMethodBodyTransformationInstance CreateInstance() => new TransformationInstance( this );

    private class TransformationInstance : IMethodBodyTransformationInstance
    {
        private readonly InjectAsyncMoveNextTransformation parent;

        public TransformationInstance( InjectAsyncMoveNextTransformation parent )
        {
            this.parent = parent;
        }

        public MethodBodyTransformationOptions GetOptions( MetadataDeclaration originalTargetElement, MethodSemantics semantic )
            => MethodBodyTransformationOptions.None;

        public void Implement( MethodBodyTransformationContext context )
        {
            // All variables used below come from the state machine already attached to the
            // context; the ones marked with ! must already exist when this runs.
            var stateMachineInfo = context.StateMachine.StateMachineInfo;

            var stateMachineDefinition = stateMachineInfo.StateMachineType;

            var returnType = stateMachineInfo.AsyncResultType;
            // This map translates type arguments into MoveNext's generic context; it is used for
            // the awaiter types and for calling the target method.
            var genericArgumentsMapping = stateMachineInfo.PublicToMoveNextGenericMap;

            var flowVariable = context.StateMachine.FlowVariable!;
            var awaitBranchVariable = context.StateMachine.AwaitOnCompletedBranchVariable;
            var instanceVariable = context.StateMachine.InstanceVariable!;
            // stateVariable is a local copy of the state, separate from the state field on the
            // machine.
            var stateVariable = context.StateMachine.GeneratedStateMachine.StateVariable;

            // We define variables for maintaining execution flow.
            var awaiterVariable = context.StateMachine.GeneratedStateMachine.AwaiterVariable;

            var module = context.InstructionBlock.MethodBody.Module;
            var stateField = stateMachineInfo.StateField;

            IMethod getAwaiterMethod;
            ITypeSignature awaiterType;
            IMethod getIsCompletedMethod;
            IMethod getResultMethod;

            // A void result uses Task with TaskAwaiter; any other result type T uses Task<T> with
            // TaskAwaiter<T>.
            if ( returnType.IsIntrinsic( IntrinsicType.Void ) )
            {
                getAwaiterMethod = this.parent.assets.TaskGetAwaiterMethod;
                awaiterType = this.parent.assets.TaskAwaiterType;
                getIsCompletedMethod = this.parent.assets.TaskAwaiterGetIsCompletedMethod;
                getResultMethod = this.parent.assets.TaskAwaiterGetResultMethod;
            }
            else
            {
                // Last type argument is the result type.
                GenericMap typeArgumentsMapping = new GenericMap(
                        module,
                        new ITypeSignature[]
                        {
                            returnType,
                        },
                        null )
                    .Apply(genericArgumentsMapping );

                getAwaiterMethod = this.parent.assets.TaskGenericGetAwaiterMethod.GetGenericInstance( typeArgumentsMapping );
                awaiterType = this.parent.assets.TaskAwaiterGenericType.GetGenericInstance( typeArgumentsMapping );
                getIsCompletedMethod = this.parent.assets.TaskAwaiterGenericGetIsCompletedMethod.GetGenericInstance( typeArgumentsMapping );
                getResultMethod = this.parent.assets.TaskAwaiterGenericGetResultMethod.GetGenericInstance( typeArgumentsMapping );
            }

            var awaiterField = new FieldDefDeclaration { Name = "<>u__1", Attributes = FieldAttributes.Private, FieldType = awaiterType };

            // The awaiter field is added to the state machine type so a pending awaiter is kept on
            // the machine between MoveNext calls.
            stateMachineDefinition.Fields.Add( awaiterField );

            // MoveNext reaches the field through its canonical generic instance, the form that
            // refers to the machine's own generic parameters.
            var tAwaiterField = awaiterField.GetCanonicalGenericInstance();

            var instructions = context.InstructionBlock;

            // The sequences are appended in order: 1, 4 and 6 fall through into the next one, and
            // 7 stays empty as the exit reached by every Br.
            var instructionSequence1 = instructions.AddInstructionSequence( null, NodePosition.After );
            var instructionSequence2 = instructions.AddInstructionSequence( null, NodePosition.After );
            var instructionSequence3 = instructions.AddInstructionSequence( null, NodePosition.After );
            var instructionSequence4 = instructions.AddInstructionSequence( null, NodePosition.After );
            var instructionSequence5 = instructions.AddInstructionSequence( null, NodePosition.After );
            var instructionSequence6 = instructions.AddInstructionSequence( null, NodePosition.After );
            var instructionSequence7 = instructions.AddInstructionSequence( null, NodePosition.After );

            using ( var writer = InstructionWriter.GetInstance() )
            {
                // Creates an empty method for the code that yields the awaited task; its block,
                // return sequence and return variable are passed back through the redirection at
                // the end.
                var createdEmptyMethod = StateMachineGenerationHelper.CreateNextTargetMethod( writer, (MethodDefDeclaration) context.OriginalTargetElement );
                var nextTargetMethod = createdEmptyMethod.MethodDeclaration;

                writer.AttachInstructionSequence( instructionSequence1 );

                // Branch if it is the first execution of MoveNext.
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, stateVariable );
                // A state of 0 means an earlier MoveNext stored the awaiter, so control skips the
                // call and resumes at sequence 4; any other value calls the target method.
                writer.EmitBranchingInstruction( OpCodeNumber.Brfalse, instructionSequence4 );

                StateMachineGenerationHelper.CallTargetMethod(
                    writer,
                    nextTargetMethod,
                    genericArgumentsMapping,
                    context.MethodMapping );

                // The returned task is duplicated so that one copy feeds the null test and the
                // other stays on the stack for GetAwaiter in sequence 3.
                writer.EmitInstruction( OpCodeNumber.Dup );
                writer.EmitBranchingInstruction( OpCodeNumber.Brtrue, instructionSequence3 );
                writer.DetachInstructionSequence();

                writer.AttachInstructionSequence( instructionSequence2 );
                // On a null task, the leftover copy is dropped and flow is set to 2 before the
                // jump to the exit.
                writer.EmitInstruction( OpCodeNumber.Pop );
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 2 );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, flowVariable );
                writer.EmitBranchingInstruction( OpCodeNumber.Br, instructionSequence7 );

                writer.DetachInstructionSequence();

                writer.AttachInstructionSequence( instructionSequence3 );
                // The awaiter is a struct, so it is stored in a local and IsCompleted is called
                // through the local's address.
                writer.EmitInstructionMethod( OpCodeNumber.Callvirt, getAwaiterMethod );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, awaiterVariable );

                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, awaiterVariable );
                writer.EmitInstructionMethod( OpCodeNumber.Call, getIsCompletedMethod );
                // A completed awaiter skips suspension and goes straight to GetResult in sequence
                // 5.
                writer.EmitBranchingInstruction( OpCodeNumber.Brtrue, instructionSequence5 );

                // Store playback state into the state machine.
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                writer.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
                // Writing 0 to the state field is what sends the next MoveNext call into the
                // resume path at sequence 4.
                writer.EmitInstructionField( OpCodeNumber.Stfld, stateField );

                // Store awaiter into the state machine.
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, awaiterVariable );
                writer.EmitInstructionField( OpCodeNumber.Stfld, tAwaiterField );

                // Store the state machine into the state machine
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                // On the waiting path, instanceVariable receives this and awaitBranchVariable
                // receives 0, then control moves to sequence 6, which sets flow to 0.
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, instanceVariable );

                // Store `false` into the branch determinator.
                writer.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, awaitBranchVariable );
                writer.EmitBranchingInstruction( OpCodeNumber.Br, instructionSequence6 );

                writer.DetachInstructionSequence();

                writer.AttachInstructionSequence( instructionSequence4 );

                // Restore awaiter into the state machine.
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                // Resume path: the awaiter saved in the field is loaded back into the local.
                writer.EmitInstructionField( OpCodeNumber.Ldfld, tAwaiterField );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, awaiterVariable );

                // Reset the awaiter to the default.
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                writer.EmitInstructionField( OpCodeNumber.Ldflda, tAwaiterField );
                // Initobj resets the field to the awaiter type's default value, because the
                // awaiter now lives in the local.
                writer.EmitInstructionType( OpCodeNumber.Initobj, awaiterType );

                // Reset playback state in the state machine.
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                // -1 goes both into the local state copy and into the state field, so neither
                // still reads 0 when GetResult runs.
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, -1 );
                writer.EmitInstruction( OpCodeNumber.Dup );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, stateVariable );
                writer.EmitInstructionField( OpCodeNumber.Stfld, stateField );

                writer.DetachInstructionSequence();

                writer.AttachInstructionSequence( instructionSequence5 );

                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, awaiterVariable );
                // GetResult is called on the local awaiter by address; for Task it returns
                // nothing, and for Task<T> its value is stored below.
                writer.EmitInstructionMethod( OpCodeNumber.Call, getResultMethod );

                if ( !returnType.IsIntrinsic( IntrinsicType.Void ) )
                {
                    // It's not the end of the method, that's why we save it into the temp variable.
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, context.ReturnValueVariable );
                }

                // Conclude the final state.
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 1 );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, flowVariable );
                writer.EmitBranchingInstruction( OpCodeNumber.Br, instructionSequence7 );

                writer.DetachInstructionSequence();

                writer.AttachInstructionSequence( instructionSequence6 );

                // Flow 0 marks the waiting path; this sequence falls through into the empty exit
                // sequence.
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 0 );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, flowVariable );

                writer.DetachInstructionSequence();

                // The redirection carries a canonical mapping built for the new target method
                // itself, together with that method's empty body parts.
                var nextTargetMethodMapping = CanonicalMethodMapping.Create(
                    this.parent.aspectInfrastructureTask,
                    nextTargetMethod );

                MethodBodyTransformationRedirection methodBodyTransformationRedirection = new(
                    createdEmptyMethod.PrincipalBlock,
                    createdEmptyMethod.ReturnSequence,
                    nextTargetMethodMapping,
                    createdEmptyMethod.ReturnVariable );

                context.AddRedirection( methodBodyTransformationRedirection );
            }
        }

        public MethodSemantics SupportedSemantics => MethodSemantics.None;
    }

    private class Assets
    {
        /// <summary>
        /// Task and awaiter members resolved by name; Implement uses the non-generic ones directly
        /// and closes the generic definitions over the result type.
        /// </summary>
        public readonly IMethod TaskGetAwaiterMethod;

        public readonly IGenericMethodDefinition TaskGenericGetAwaiterMethod;

        public readonly ITypeSignature TaskAwaiterType;

        public readonly IMethod TaskAwaiterGetIsCompletedMethod;

        public readonly IMethod TaskAwaiterGetResultMethod;

        public readonly IGenericTypeDefinition TaskAwaiterGenericType;

        public readonly IGenericMethodDefinition TaskAwaiterGenericGetIsCompletedMethod;

        public readonly IGenericMethodDefinition TaskAwaiterGenericGetResultMethod;

        public Assets( ModuleDeclaration module )
        {
            var asyncTask = module.Cache.GetType( typeof(Task) );
            this.TaskGetAwaiterMethod = module.FindMethod( (INamedType) asyncTask, nameof(Task.GetAwaiter) );

            var asyncGenericTask = (IGenericTypeDefinition) module.Cache.GetType( typeof(Task<>) );
            this.TaskGenericGetAwaiterMethod = module.FindMethod( (INamedType) asyncGenericTask, nameof(Task.GetAwaiter) );

            this.TaskAwaiterType = module.Cache.GetType( typeof(TaskAwaiter) );
            // IsCompleted is a property, so its getter is looked up as get_IsCompleted.
            this.TaskAwaiterGetIsCompletedMethod = module.FindMethod( (INamedType) this.TaskAwaiterType, $"get_{nameof(TaskAwaiter.IsCompleted)}" );
            this.TaskAwaiterGetResultMethod = module.FindMethod( (INamedType) this.TaskAwaiterType, nameof(TaskAwaiter.GetResult) );

            this.TaskAwaiterGenericType = (IGenericTypeDefinition) module.Cache.GetType( typeof(TaskAwaiter<>) );
            // nameof on the non-generic TaskAwaiter gives names that are also looked up on
            // TaskAwaiter<T>.
            this.TaskAwaiterGenericGetIsCompletedMethod = module.FindMethod( (INamedType) this.TaskAwaiterGenericType, $"get_{nameof(TaskAwaiter.IsCompleted)}" );
            this.TaskAwaiterGenericGetResultMethod = module.FindMethod( (INamedType) this.TaskAwaiterGenericType, nameof(TaskAwaiter.GetResult) );
        }
    }
}
