/*
 * Rewrites an async kickoff method body so that it builds the generated state machine, starts it
 * through AsyncTaskMethodBuilder or AsyncTaskMethodBuilder<T>, and returns a value in the
 * context's return variable. Implement asks AsyncPipelineStateMachineGenerator for the state
 * machine type and picks either the non-generic or the generic builder methods from the per-module
 * Assets. It then emits three instruction sequences: setup and Start, the task read, and an empty
 * join point. The emitted code creates the machine, stores a fresh builder in it, sets its state
 * to -1, copies arguments and the instance into it, and calls Start. It then reads the state again
 * and returns either null or the builder's task. Last, it adds the state machine's redirection to
 * MoveNext to the context.
 */
using System.Runtime.CompilerServices;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration.Async;

internal class InjectAsyncKickoffTransformation
{
    private readonly Assets assets;

    public InjectAsyncKickoffTransformation( AspectInfrastructureTask task )
    {
        var module = task.Project.Module;
        // Assets are taken from the module's cache through a factory rather than built directly,
        // so the builder lookups are tied to the module and not to each method body.
        this.assets = module.Cache.GetItem( () => new Assets( module ) );
    }

    public IMethodBodyTransformationInstance CreateInstance()
    {
        // Each call returns a new instance bound to this transformation; that instance reaches the
        // shared Assets through its parent.
        return new TransformationInstance( this );
    }

    private class TransformationInstance : IMethodBodyTransformationInstance
    {
        private readonly InjectAsyncKickoffTransformation parent;

        public TransformationInstance( InjectAsyncKickoffTransformation parent )
        {
            this.parent = parent;
        }

        public MethodBodyTransformationOptions GetOptions( MetadataDeclaration originalTargetElement, MethodSemantics semantic )
            => MethodBodyTransformationOptions.None;

        public void Implement( MethodBodyTransformationContext context )
        {
            var module = context.InstructionBlock.MethodBody.Module;

            // Get state machine from context.
            var methodDef = context.OriginalTargetElement as MethodDefDeclaration;
            // The state machine type is generated here for the original target method; the kickoff
            // body only instantiates and starts it.
            var generator = new AsyncPipelineStateMachineGenerator( methodDef );
            var stateMachineTypeInstance = generator.GenerateStateMachine();
            var stateMachineInfo = stateMachineTypeInstance.StateMachineInfo;
            var stateMachineDefinition = stateMachineInfo.StateMachineType;
            // Composes the generator's MoveNext-to-kickoff map with the context's generic map, so
            // the machine's type, constructor and fields are closed over the kickoff method's own
            // generic arguments.
            var instanceGenericMap = stateMachineTypeInstance.MoveNextToKickoffGenericMap.Apply( context.MethodMapping.GenericMap );

            // The result type picks the builder: void selects AsyncTaskMethodBuilder, any other
            // type T selects AsyncTaskMethodBuilder<T>.
            var returnType = stateMachineInfo.AsyncResultType.MapGenericArguments( context.MethodMapping.GenericMap );

            // stateField here is the method builder field, and tState is the state machine's state
            // field definition; both are instantiated with instanceGenericMap further down.
            var stateField = stateMachineInfo.AsyncMethodBuilderField!;
            var tState = stateMachineInfo.StateField.GetFieldDefinition();
            var tGeneratedInstanceField = stateMachineInfo.InstanceField;
            var tArgumentsField = stateMachineTypeInstance.ArgumentsField;
            var instructions = context.InstructionBlock;

            // This closed state machine type is used for the stateMachine local and as the generic
            // method argument of Start.
            ITypeSignature stateMachineTypeInstance2 = stateMachineDefinition.GetGenericInstance( instanceGenericMap );

            IMethod createMethod;
            IMethod startMethod;
            IMethod getTaskMethod;

            if ( returnType.IsIntrinsic( IntrinsicType.Void ) )
            {
                createMethod = this.parent.assets.AsyncTaskMethodBuilderCreateMethod;
                // On the non-generic builder, Start is generic only over the state machine type,
                // so the map has no type arguments and one method argument.
                startMethod = this.parent.assets.AsyncTaskMethodBuilderStartMethod.GetGenericInstance( new GenericMap(
                    module,
                    null,
                    new[]
                    {
                        stateMachineTypeInstance2,
                    } ) );
                getTaskMethod = this.parent.assets.AsyncTaskMethodBuilderGetTaskMethod;
            }
            else
            {
                // For a method whose result type is int, this map holds int; Create and get_Task
                // need only that type argument, while Start also takes the state machine type as
                // its method argument.
                var builderInstanceGenericMap = new GenericMap(
                module,
                new ITypeSignature[]
                {
                    returnType,
                },
                null );

                createMethod = this.parent.assets.AsyncTaskMethodBuilderGenericCreateMethod.GetGenericInstance( builderInstanceGenericMap );
                startMethod = this.parent.assets.AsyncTaskMethodBuilderGenericStartMethod.GetGenericInstance( new GenericMap(
                    module,
                    new[]
                    {
                        returnType,
                    },
                    new[]
                    {
                        stateMachineTypeInstance2,
                    } ) );
                getTaskMethod = this.parent.assets.AsyncTaskMethodBuilderGenericGetTaskMethod.GetGenericInstance( builderInstanceGenericMap );
            }

            instructions.MethodBody.MaxStack = -1;
            // Makes the method's locals, including the two defined below, start zeroed.
            instructions.MethodBody.InitLocalVariables = true;

            // Define locals.
            var stateMachineLocalVariable = instructions.DefineLocalVariable( stateMachineTypeInstance2, "stateMachine" );

            var methodBuilderLocalVariable =
                instructions.DefineLocalVariable( stateField.FieldType.MapGenericArguments( instanceGenericMap ), "methodBuilder" );
            var tStateField = stateField.GetGenericInstance( instanceGenericMap );
            var tTaskGenericInstance = tState.GetGenericInstance( instanceGenericMap );

            // The sequences are appended in order: the first ends by branching, the second falls
            // through into the third, and the third stays empty as the common exit once the return
            // value is stored.
            var instructionSequence1 = instructions.AddInstructionSequence( null, NodePosition.After );
            var instructionSequence2 = instructions.AddInstructionSequence( null, NodePosition.After );
            var instructionSequence3 = instructions.AddInstructionSequence( null, NodePosition.After );

            using ( var writer = InstructionWriter.GetInstance() )
            {
                writer.AttachInstructionSequence( instructionSequence1 );

                // Instantiate state machine class.
                writer.EmitInstructionMethod( OpCodeNumber.Newobj, stateMachineTypeInstance.StateMachineConstructor!.GetGenericInstance( instanceGenericMap ) );

                // Store state machine class instance in local variable.
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, stateMachineLocalVariable );

                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, stateMachineLocalVariable );
                // The builder returned by the static Create call is stored straight into the
                // machine's builder field.
                writer.EmitInstructionMethod( OpCodeNumber.Call, createMethod );
                writer.EmitInstructionField( OpCodeNumber.Stfld, tStateField );

                // Initialize state machine state.
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, stateMachineLocalVariable );
                // -1 is the starting state; after Start, any state other than -3 leads to the task
                // path.
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, -1 );
                writer.EmitInstructionField( OpCodeNumber.Stfld, tTaskGenericInstance );

                var generatedMethodMapping = context.MethodMapping;

                // Copies the kickoff method's arguments and instance into the machine's fields,
                // using the same generic map so the field references match the machine's
                // instantiation.
                StateMachineGenerationHelper.EmitLoadArgumentsAndInstance(
                    generatedMethodMapping,
                    writer,
                    stateMachineLocalVariable,
                    tArgumentsField,
                    tGeneratedInstanceField,
                    instanceGenericMap );

                // Load builder in declaruing var and pass to the start method up by ref.
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, stateMachineLocalVariable );
                writer.EmitInstructionField( OpCodeNumber.Ldfld, tStateField );
                // The builder is copied out of the machine's field into methodBuilder before Start
                // is called.
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, methodBuilderLocalVariable );
                // Start is an instance method on the builder struct, so its receiver is the
                // address of methodBuilder; the machine local is passed by address as Start's ref
                // parameter.
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, methodBuilderLocalVariable );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, stateMachineLocalVariable );
                writer.EmitInstructionMethod( OpCodeNumber.Call, startMethod );

                // Test synchronous case (state was set to -3).
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, stateMachineLocalVariable );
                writer.EmitInstructionField( OpCodeNumber.Ldfld, tTaskGenericInstance );
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, -3 );
                // Bne_Un jumps to the task path for any state other than -3; only a state of
                // exactly -3 falls through to the null return.
                writer.EmitBranchingInstruction( OpCodeNumber.Bne_Un, instructionSequence2 );

                // The call was synchronous - return null as per method builder semantics.
                writer.EmitInstruction( OpCodeNumber.Ldnull );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, context.ReturnValueVariable );
                // After null is stored in the return variable, this branch skips the task path and
                // goes to the empty join sequence.
                writer.EmitBranchingInstruction( OpCodeNumber.Br, instructionSequence3 );

                writer.DetachInstructionSequence();

                // Getting task and storing it in for the return value.
                writer.AttachInstructionSequence( instructionSequence2 );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, stateMachineLocalVariable );
                // get_Task is called through the address of the builder field inside the machine,
                // not through the methodBuilder local.
                writer.EmitInstructionField( OpCodeNumber.Ldflda, tStateField );
                writer.EmitInstructionMethod( OpCodeNumber.Call, getTaskMethod );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, context.ReturnValueVariable );

                writer.DetachInstructionSequence();
            }

            // Added only after all kickoff instructions are written; the redirection comes from
            // the generated state machine and targets its MoveNext.
            context.AddRedirection( stateMachineTypeInstance.GetRedirectionToMoveNext( context ) );
        }

        public MethodSemantics SupportedSemantics => MethodSemantics.None;
    }

    /// <summary>
    /// Builder methods resolved by name on AsyncTaskMethodBuilder and
    /// AsyncTaskMethodBuilder&lt;T&gt;; Implement closes them over the generic arguments each
    /// method needs.
    /// </summary>
    private class Assets
    {
        public readonly IGenericMethodDefinition AsyncTaskMethodBuilderCreateMethod;

        public readonly IGenericMethodDefinition AsyncTaskMethodBuilderStartMethod;

        public readonly IGenericMethodDefinition AsyncTaskMethodBuilderGetTaskMethod;

        public readonly IGenericMethodDefinition AsyncTaskMethodBuilderGenericCreateMethod;

        public readonly IGenericMethodDefinition AsyncTaskMethodBuilderGenericStartMethod;

        public readonly IGenericMethodDefinition AsyncTaskMethodBuilderGenericGetTaskMethod;

        public Assets( ModuleDeclaration module )
        {
            var asyncTaskMethodBuilder = module.Cache.GetType( typeof(AsyncTaskMethodBuilder) );
            this.AsyncTaskMethodBuilderCreateMethod = module.FindMethod( (INamedType) asyncTaskMethodBuilder, nameof(AsyncTaskMethodBuilder.Create) );
            this.AsyncTaskMethodBuilderStartMethod = module.FindMethod( (INamedType) asyncTaskMethodBuilder, nameof(AsyncTaskMethodBuilder.Start) );
            // Task is a property, so its getter is looked up under the accessor name get_Task.
            this.AsyncTaskMethodBuilderGetTaskMethod =
                module.FindMethod( (INamedType) asyncTaskMethodBuilder, $"get_{nameof(AsyncTaskMethodBuilder.Task)}" );

            var asyncGenericTaskMethodBuilder = module.Cache.GetType( typeof(AsyncTaskMethodBuilder<>) );
            // nameof on the non-generic builder gives the member names Create and Start, and the
            // same names are looked up on the generic builder type.
            this.AsyncTaskMethodBuilderGenericCreateMethod = module.FindMethod( (INamedType) asyncGenericTaskMethodBuilder, nameof(AsyncTaskMethodBuilder.Create) );
            this.AsyncTaskMethodBuilderGenericStartMethod = module.FindMethod( (INamedType) asyncGenericTaskMethodBuilder, nameof(AsyncTaskMethodBuilder.Start) );
            this.AsyncTaskMethodBuilderGenericGetTaskMethod =
                module.FindMethod( (INamedType) asyncGenericTaskMethodBuilder, $"get_{nameof(AsyncTaskMethodBuilder.Task)}" );
        }
    }
}
