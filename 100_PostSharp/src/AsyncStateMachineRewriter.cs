/*
 * Replaces an async method's body with IL that builds its generated state machine, starts it
 * through an AsyncTaskMethodBuilder and returns the builder's task. The rewriter resolves the
 * builder's Create, Start and get_Task methods through AsyncBuilderMethods, and each
 * AsyncBodyTransformation it hands out keeps a reference back to the rewriter to read them.
 * Implement asks AsyncMethodAnalyzer for the state machine's type and fields, writes IL into three
 * new sequences of the context's instruction block, then registers the return exit scope that the
 * flavor info creates.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using System;
using System.Runtime.CompilerServices;

internal class AsyncStateMachineRewriter
{
    /// <summary>
    /// Builder methods used by every transformation this rewriter creates; generic ones are held as
    /// definitions and instantiated per target method in Implement.
    /// </summary>
    private readonly AsyncBuilderMethods builderTypes;

    public AsyncStateMachineRewriter( AspectInfrastructureTask task )
    {
        ModuleDeclaration module = task.Project.Module;

        // The module cache supplies the lookup table, and the lambda builds it when the cache
        // needs one.
        this.builderTypes = module.Cache.GetItem( () => new AsyncBuilderMethods( module ) );
    }

    public IMethodBodyTransformationInstance CreateTransformationInstance()
    {
        return new AsyncBodyTransformation(this);
    }

    /// <summary>
    /// Ignores method semantics and options and does all its work in Implement.
    /// </summary>
    private class AsyncBodyTransformation : IMethodBodyTransformationInstance
    {
        private readonly AsyncStateMachineRewriter parent;

        public AsyncBodyTransformation( AsyncStateMachineRewriter parent )
        {
            this.parent = parent;
        }

        [SpecialName]
        public MethodSemantics Semantic => MethodSemantics.None;

        public MethodBodyTransformationOptions GetOptions( MetadataDeclaration explicitOwner, MethodSemantics methodSemantics )
        {
            return MethodBodyTransformationOptions.None;
        }

        public void Implement( MethodBodyTransformationContext context )
        {
            ModuleDeclaration module = context.InstructionBlock.MethodBody.Module;
            // Cast with as, so a target that is not a method definition reaches
            // AsyncMethodAnalyzer as null.
            MethodDefDeclaration overriden = context.OriginalTargetElement as MethodDefDeclaration;
            AsyncMethodAnalyzer asyncInfo = new AsyncMethodAnalyzer( overriden );
            AsyncStateMachineInfo flavorInfo =  asyncInfo.GetFlavorInfo();
            IStateMachineInfo stateMachine = flavorInfo.GetStateMachineInfo();

            TypeDefDeclaration stateMachineType = stateMachine.StateMachineType;

            // tl maps the state machine's own type parameters onto the target's generic map, so
            // the constructor, fields and local below all refer to the instantiated state machine.
            GenericMap tl = flavorInfo.GetTypeParameters().Apply(context.MethodMapping.GenericMap);
            // The async result type picks the builder, e.g. int for a method returning Task<int>;
            // void selects the non-generic builder.
            ITypeSignature asyncMethodReturnType = stateMachine.AsyncResultType.MapGenericArguments( context.MethodMapping.GenericMap );
           
            FieldDefDeclaration stateMachineBuilderField = stateMachine.AsyncMethodBuilderField;
            FieldDefDeclaration stateMachineStateField = stateMachine.StateField.GetFieldDefinition();
            FieldDefDeclaration stateMachineInstanceField = stateMachine.InstanceField;
            FieldDefDeclaration hostInstanceField = flavorInfo.GetInstanceField();
            InstructionBlock instructionBlock = context.InstructionBlock;

            ITypeSignature stateMachineGenericType = stateMachineType.GetGenericInstance(tl);
            
            IMethod createBuilderMethod, startMethod, taskGetter;
            // With a void result only Start is generic, taking the state machine type as its
            // method argument.
            bool isVoidMethod = asyncMethodReturnType.IsIntrinsic( IntrinsicType.Void );
            if (isVoidMethod)
            {
               
                createBuilderMethod = parent.builderTypes.VoidBuilderCreate;
                startMethod = parent.builderTypes.VoidBuilderStart.GetGenericInstance( new GenericMap( module, null, new[] { stateMachineGenericType } ) );
                taskGetter = parent.builderTypes.VoidBuilderGetTask;
            }
            else
            {
               
                // Type argument only: for result int, Create and get_Task come from
                // AsyncTaskMethodBuilder<int>, while Start also gets the state machine type as
                // method argument.
                GenericMap nonVoidMethodBuilderGenericMap = new GenericMap( module, new[] { asyncMethodReturnType }, null );
                createBuilderMethod = parent.builderTypes.ResultBuilderCreate.GetGenericInstance(nonVoidMethodBuilderGenericMap);
                startMethod = parent.builderTypes.ResultBuilderStart.GetGenericInstance(
                    new GenericMap(module, new [] { asyncMethodReturnType }, new [] {stateMachineGenericType}) );
                taskGetter = parent.builderTypes.ResultBuilderGetTask.GetGenericInstance( nonVoidMethodBuilderGenericMap );
                
            }

            instructionBlock.MethodBody.MaxStack = -1;
            // Zero-initializes the new locals so stateMachine and methodBuilder start at their
            // defaults.
            instructionBlock.MethodBody.InitLocalVariables = true;

            LocalVariableSymbol stateMachineLocal = instructionBlock.DefineLocalVariable( stateMachineGenericType, "stateMachine");
            LocalVariableSymbol builderLocal = instructionBlock.DefineLocalVariable( stateMachineBuilderField.FieldType.MapGenericArguments(tl), "methodBuilder");

            IField stateMachineBuilderFieldGeneric = stateMachineBuilderField.GetGenericInstance(tl);
            IField stateMachineStateFieldGeneric = stateMachineStateField.GetGenericInstance(tl);

            // Each sequence is added after the previous one, so control falling off the end of
            // notCompletedExit reaches exitSequence, which stays empty and serves as the shared
            // branch target.
            InstructionSequence successExit = instructionBlock.AddInstructionSequence( null, NodePosition.After, null );
            InstructionSequence notCompletedExit = instructionBlock.AddInstructionSequence( null, NodePosition.After, null );
            InstructionSequence exitSequence = instructionBlock.AddInstructionSequence( null, NodePosition.After, null );

            using ( InstructionWriter writer = InstructionWriter.GetInstance() )
            {
              writer.AttachInstructionSequence(successExit);

                // Setup path: construct the state machine, store a fresh builder from Create into
                // it, set its state, then fill it from the host before starting.
                writer.EmitInstructionMethod(OpCodeNumber.Newobj, flavorInfo.GetStateMachineConstructor().GetGenericInstance(tl) );
                writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, stateMachineLocal);

                writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, stateMachineLocal);
                writer.EmitInstructionMethod(OpCodeNumber.Call, createBuilderMethod );
                writer.EmitInstructionField(OpCodeNumber.Stfld, stateMachineBuilderFieldGeneric);

                writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, stateMachineLocal);
                // -1 is the initial state the C# compiler's state machines use before they first
                // run.
                writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, -1 );
                writer.EmitInstructionField(OpCodeNumber.Stfld, stateMachineStateFieldGeneric);

                // Emitted before Start, so whatever it stores into the state machine is in place
                // when Start first runs it.
                AsyncInstructionHelper.EmitSerializationIntoHost( context.MethodMapping, writer, stateMachineLocal, hostInstanceField,
                    stateMachineInstanceField, tl );

                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, stateMachineLocal );
                writer.EmitInstructionField( OpCodeNumber.Ldfld, stateMachineBuilderFieldGeneric );
                // Start takes both the builder and the state machine by reference, so the builder
                // is first copied out of its field into methodBuilder to get an address.
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, builderLocal );

                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, builderLocal );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, stateMachineLocal );
                writer.EmitInstructionMethod( OpCodeNumber.Call, startMethod );

                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, stateMachineLocal );
                writer.EmitInstructionField( OpCodeNumber.Ldfld, stateMachineStateFieldGeneric );

                // The state is read after Start returns; only when it equals -3 does control fall
                // through to the completed path, while any other value branches to
                // notCompletedExit.
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, -3 );

                writer.EmitBranchingInstruction( OpCodeNumber.Bne_Un, notCompletedExit );

                // in case of completed state machine we need to store null to the ReturnValueVariable, otherwise the context will complain
                writer.EmitInstruction(OpCodeNumber.Ldnull);
                writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, context.ReturnValueVariable);

                writer.EmitBranchingInstruction( OpCodeNumber.Br, exitSequence );

                writer.DetachInstructionSequence();

                // Task path: get_Task is called on the address of the builder field inside the
                // state machine, the task becomes the return value, and control falls through to
                // exitSequence.
                writer.AttachInstructionSequence(notCompletedExit);

                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, stateMachineLocal );
                writer.EmitInstructionField( OpCodeNumber.Ldflda, stateMachineBuilderFieldGeneric );
                writer.EmitInstructionMethod( OpCodeNumber.Call, taskGetter );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, context.ReturnValueVariable );

                writer.DetachInstructionSequence();
            }

            // Redirects the context's returns through the exit scope built by the flavor info,
            // after the IL above is in place.
            context.AddRedirection( flavorInfo.CreateReturnExitScope(context) );
        }
    
    }

    /// <summary>
    /// Finds by name the Create, Start and get_Task methods of both AsyncTaskMethodBuilder and
    /// AsyncTaskMethodBuilder&lt;TResult&gt; in the given module.
    /// </summary>
    private class AsyncBuilderMethods
    {
        public readonly IGenericMethodDefinition VoidBuilderCreate,
            VoidBuilderStart,
            VoidBuilderGetTask;

        public readonly IGenericMethodDefinition ResultBuilderCreate,
            ResultBuilderStart,
            ResultBuilderGetTask;

        public AsyncBuilderMethods(ModuleDeclaration module)
        {
            ITypeSignature voidMethodBuilderType = module.Cache.GetType(typeof(AsyncTaskMethodBuilder));
            this.VoidBuilderCreate = module.FindMethod(voidMethodBuilderType, "Create");
            this.VoidBuilderStart = module.FindMethod(voidMethodBuilderType, "Start");
            this.VoidBuilderGetTask = module.FindMethod(voidMethodBuilderType, "get_Task");

            // The open generic type yields method definitions that Implement later instantiates
            // with the async result type.
            ITypeSignature nonVoidMethodBuilderType = module.Cache.GetType(typeof(AsyncTaskMethodBuilder<>));
            this.ResultBuilderCreate = module.FindMethod(nonVoidMethodBuilderType, "Create");
            this.ResultBuilderStart = module.FindMethod(nonVoidMethodBuilderType, "Start");
            this.ResultBuilderGetTask = module.FindMethod(nonVoidMethodBuilderType, "get_Task");
        }
    }
}
