/*
 * Weaves method interception for async target methods. The target's instruction block receives
 * kickoff code that creates a generated async state machine. Its MoveNext calls the aspect's
 * asynchronous invoke handler with an advice-args object and awaits the Task that handler returns.
 * It then completes the method's task with the typed return value held in those args, or with the
 * caught exception. Implement works in a fixed order: CreateBindingType, then
 * EmitStateMachineKickOffMethod, then the MoveNext blocks; the state field uses -1 for running, 0
 * for suspended at the single await and -2 for finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration.Async;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.WeavingSymbols;
 
namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Interception transformation for async targets. It holds what all its instances share:
    /// resolved assets, the handler method and its parameter-optimization flags, and the
    /// advice-args builder. The nested instance class does the weaving for each join point.
    /// </summary>
    internal class AsyncMethodInterceptionTransformation : InterceptionTransformation
    {
        #region Fields

        /// <summary>
        /// Resolved runtime types, methods and fields, obtained through the module cache's GetItem
        /// factory rather than built directly by each transformation.
        /// </summary>
        private readonly Assets assets;
        /// <summary>
        /// The aspect's asynchronous invoke advice method. MoveNext calls it with the advice args
        /// and awaits the Task it returns, and its name also appears in the display name.
        /// </summary>
        private readonly GenericMethodReference handlerMethod;
        /// <summary>
        /// Flags cast from the advice's legacy parameter optimizations. The kickoff code tests the
        /// bits of their integer value that have values 1 and 2 to derive two of the store options.
        /// </summary>
        private readonly MethodInterceptionAdviceOptimizations adviceMethodOpt;
        /// <summary>
        /// Shared builder used twice per join point: to store the advice args into locals in the
        /// kickoff code, and to restore them in MoveNext's outer finally block.
        /// </summary>
        private readonly AsyncMethodInterceptionAdviceArgsBuilder adviceArgsBuilder;

        #endregion

        #region Constructors

        /// <summary>
        /// Takes advices by reference but only reads its OnInvokeAsync entry. Captures the handler
        /// method and its optimization flags for later Implement calls, and declares this
        /// transformation's control-flow and custom effects.
        /// </summary>
        public AsyncMethodInterceptionTransformation( AspectWeaver parentAspectWeaver, ref MethodInterceptionAdvices advices )
            : base( parentAspectWeaver )
        {
            var module = this.AspectInfrastructureTask.Project.Module;
            this.Effects.Add( "ChangeControlFlow" );
            this.Effects.Add( "Custom" );

            // GetItem receives a factory, so the many type, method and field lookups in the Assets
            // constructor go through the module cache instead of running inline here.
            this.assets = module.Cache.GetItem( () => new Assets( module ) );

            this.handlerMethod = advices.OnInvokeAsync.Method;
            this.adviceMethodOpt = (MethodInterceptionAdviceOptimizations) advices.OnInvokeAsync.LegacyParameterOptimizations;
            this.adviceArgsBuilder = new AsyncMethodInterceptionAdviceArgsBuilder( this.AspectWeaverTask );
        }

        /// <summary>
        /// Creates the object that weaves one join point. The parent is passed so that the instance
        /// can reach the assets, the handler and the advice-args builder.
        /// </summary>
        public AspectWeaverTransformationInstance CreateInstance( AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes )
        {
            return new AsyncMethodInterceptionTransformationInstance( this, aspectWeaverInstance, symJoinPointAttributes );
        }

        /// <summary>
        /// The semantic is not used. For example, a handler named OnInvokeAsync yields "Intercepted
        /// by OnInvokeAsync", formatted with the invariant culture.
        /// </summary>
        public override string GetDisplayName( MethodSemantics semantic )
        {
            return string.Format( CultureInfo.InvariantCulture,
                                  "Intercepted by {0}",
                                  this.handlerMethod.Method.Name );
        }
        #endregion

        /// <summary>
        /// Per-join-point weaver. Implement rewrites the target method into a kickoff of a
        /// generated state machine, emits that machine's MoveNext, and registers the redirection of
        /// the original body.
        /// </summary>
        private class AsyncMethodInterceptionTransformationInstance : InterceptionTransformationInstance
        {
            /// <summary>
            /// Owning transformation. Implement and the private helpers read its assets, handler
            /// method, optimization flags and advice-args builder throughout.
            /// </summary>
            private readonly AsyncMethodInterceptionTransformation parent;

            #region Constructors

            public AsyncMethodInterceptionTransformationInstance( AsyncMethodInterceptionTransformation parent, AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes )
                : base( parent, aspectWeaverInstance, symJoinPointAttributes )
            {
                this.parent = parent;
            }

            #endregion

            #region Methods

            /// <summary>
            /// Returns UseBindingType for every element and semantic, so the transformation is
            /// always woven with a binding type.
            /// </summary>
            public override MethodBodyTransformationOptions GetOptions( MetadataDeclaration originalTargetElement, MethodSemantics semantic )
            {
                return MethodBodyTransformationOptions.UseBindingType;
            }


            #endregion

            /// <summary>
            /// The state machine is generated first. CreateBindingType runs before the kickoff
            /// emission because the kickoff stores advice args using the binding mapping and the
            /// singleton it returns. The kickoff runs before MoveNext is filled because it creates
            /// the aspectArgs, loadedFromContext and oldBinding fields that MoveNext reads. The
            /// redirection is registered only once MoveNext is complete.
            /// </summary>
            public override void Implement( MethodBodyTransformationContext context )
            {
                AddSymJoinPoint( context );
                AsyncInterceptionStateMachineGenerator generator = new AsyncInterceptionStateMachineGenerator( context);
                     

                // The generator supplies the state machine type, its constructor, MoveNext, the
                // builder, state and instance fields, and the generic maps between contexts.
                // Everything below writes code around these.
                var generatedStateMachine = generator.GenerateStateMachine();
                var stateMachineInfo = generatedStateMachine.StateMachineInfo;
                var stateMachineTypeDef = stateMachineInfo.StateMachineType;
                // Maps generic parameters as seen from the public method onto the state machine's
                // own parameters, which are the ones MoveNext uses.
                var publicToMoveNextGenericMap = stateMachineInfo.PublicToMoveNextGenericMap;
                var asyncResultType = stateMachineInfo.AsyncResultType;
                var builderField = stateMachineInfo.AsyncMethodBuilderField;
                var stateField = stateMachineInfo.StateField;
                // State machine field holding the target instance. The kickoff writes it, and the
                // MoveNext method mapping reads the instance through it.
                var stateArgField = stateMachineInfo.InstanceField;

                // One writer serves every sequence. Each AttachInstructionSequence is paired with
                // a DetachInstructionSequence before the next sequence is attached.
                using ( var sequenceBuilder = InstructionWriter.GetInstance() )
                {
                    // Get method mapping
                    MethodMapping methodMapping = context.MethodMapping;
                    var primaryModule = this.parent.AspectInfrastructureTask.Project.Module;

                    // Builds the binding type and its InvokeAsync method. It hands back the
                    // redirection for the original body, the abstract binding type, the binding's
                    // method mapping and its singleton field; the kickoff emission consumes all of
                    // these.
                    CreateBindingType( context, sequenceBuilder, asyncResultType, out var moveNextMethodRedirection, out var abstractBindingType, out var bindingMethodMapping, out var bindingSingletonField );
                    // Writes the kickoff code into the target method. It also creates the state
                    // machine fields for the advice args, the optional loaded-from-context value
                    // and the previous binding, and returns their definitions for MoveNext.
                    EmitStateMachineKickOffMethod( context, sequenceBuilder, generatedStateMachine, abstractBindingType, bindingMethodMapping, bindingSingletonField,  out var aspectArgsFieldDef, out var loadedFromContextFieldDef, out var oldBindingFieldDef );

                    #region Fix MoveNext InitLocalVariables and MaxStack 
                    // MoveNext's body is about to get new locals and instructions. Its locals are
                    // zero-initialized, and the body records the target method as its state
                    // machine kickoff method.
                    var moveNextMethodDef = stateMachineInfo.MoveNextMethod;
                    moveNextMethodDef.MethodBody.MaxStack = -1;
                    moveNextMethodDef.MethodBody.InitLocalVariables = true;
                    moveNextMethodDef.MethodBody.StateMachineKickoffMethod = context.InstructionBlock.MethodBody.Method;
                    #endregion

                    // The outer restore finally is generated only when the mapping exposes the
                    // async advice-args context item. Otherwise MoveNext has no restore step.
                    bool hasAdviceArgs = methodMapping.AvailableContextItems.Contains( MethodMappingContextItem.AsyncMethodInterceptionAdviceArgs );
                    // MoveNext's code lives inside the state machine type. Its own type and fields
                    // are therefore referenced as canonical generic instances over the type's own
                    // generic parameters.
                    ITypeSignature stateMachineType = GenericHelper.GetCanonicalGenericInstance( (IGenericTypeDefinition) stateMachineTypeDef );
                    IField builderFieldInstance = GenericHelper.GetCanonicalGenericInstance( builderField );
                    IField aspectArgsField = GenericHelper.GetCanonicalGenericInstance( aspectArgsFieldDef );
                    // A void result type selects the non-generic builder and the non-generic
                    // advice-args class. In that case there is no typed return value to pass to
                    // SetResult.
                    bool returnsVoid = asyncResultType.IsIntrinsic( IntrinsicType.Void );

                    IMethod awaitOnCompletedMethod;
                    IMethod setResultMethod;
                    IMethod setExceptionMethod;
                    IField typedBindingField;
                    IField typedReturnValueField;

                    // AwaitUnsafeOnCompleted is generic in the awaiter and the state machine. In
                    // the void case its method arguments are TaskAwaiter and the state machine
                    // type, and SetResult and SetException need no instantiation.
                    if ( returnsVoid )
                    {
                        awaitOnCompletedMethod = this.parent.assets.AsyncTaskMethodBuilderAwaitOnCompletedMethod.GetGenericInstance(
                            new GenericMap( primaryModule, null, new[] { this.parent.assets.TaskAwaiterType, stateMachineType } ) );
                        setResultMethod = this.parent.assets.AsyncTaskMethodBuilderSetResultMethod;
                        setExceptionMethod = this.parent.assets.AsyncTaskMethodBuilderSetExceptionMethod;
                        typedReturnValueField = null;
                        typedBindingField = this.parent.assets.AsyncMethodInterceptionArgsImplTypedBindingField;
                    }
                    else
                    {
                        // Take a result type of int as an example. The map binds the type
                        // parameter of the builder and of the args class to int, and Apply
                        // re-expresses that argument in MoveNext's generic context. The await call
                        // then becomes
                        // AsyncTaskMethodBuilder<int>.AwaitUnsafeOnCompleted<TaskAwaiter, state
                        // machine>. SetResult, SetException, TypedReturnValue and TypedBinding are
                        // instantiated with the same map.
                        var genericMap = new GenericMap( primaryModule, new[] { asyncResultType }, null ).Apply( publicToMoveNextGenericMap );
                        awaitOnCompletedMethod = this.parent.assets.AsyncTaskMethodBuilderGenericAwaitOnCompletedMethod.GetGenericInstance(
                            new GenericMap( primaryModule, genericMap.GetGenericTypeParameters(), new[] { this.parent.assets.TaskAwaiterType, stateMachineType } ) );
                        setResultMethod = this.parent.assets.AsyncTaskMethodBuilderGenericSetResultMethod.GetGenericInstance( genericMap );
                        setExceptionMethod = this.parent.assets.AsyncTaskMethodBuilderGenericSetExceptionMethod.GetGenericInstance( genericMap );
                        typedReturnValueField = this.parent.assets.AsyncMethodInterceptionArgsImplGenericTypedReturnValueField.GetGenericInstance( genericMap );
                        typedBindingField = this.parent.assets.AsyncMethodInterceptionArgsImplGenericTypedBindingField.GetGenericInstance( genericMap );
                    }

                    #region Create MoveNext method instruction blocks 

                    // Layout of MoveNext: an init block, then try { try { try { main } finally {
                    // inner finally } } finally { restore, only with advice args } } catch
                    // (Exception) { catch }, then a done block holding SetResult and ret. Children
                    // are appended in order, so the order of these calls is the order of the
                    // emitted code.
                    var rootBlock = moveNextMethodDef.MethodBody.RootInstructionBlock;
                    var initBlock = rootBlock.AddChildBlock( null, NodePosition.After, null );
                    var tryBlock = rootBlock.AddChildBlock( null, NodePosition.After, null );
                    var catchBlock = rootBlock.AddChildBlock( null, NodePosition.After, null );
                    // The catch for Exception covers the whole try. Any exception from the handler
                    // call or from GetResult therefore ends in SetException.
                    tryBlock.AddExceptionHandlerCatch( this.parent.assets.ExceptionType, catchBlock, NodePosition.After, null );
                    var stateMachineDoneBlock = rootBlock.AddChildBlock( null, NodePosition.After, null );

                    var innerTryBlock = tryBlock.AddChildBlock( null, NodePosition.After, null );
                    // The main block's sequences are added in the order statement, resume,
                    // getResult. The resume path falls through into getResult because it is added
                    // immediately before it.
                    var mainBlock = innerTryBlock.AddChildBlock( null, NodePosition.After, null );
                    var finallyBlock = innerTryBlock.AddChildBlock( null, NodePosition.After, null );
                    mainBlock.AddExceptionHandlerFinally( finallyBlock, NodePosition.After, null );

                    InstructionBlock restoreFinallyBlock;
                    if ( hasAdviceArgs )
                    {
                        // The restore handler wraps the inner try. It therefore runs after the
                        // inner finally on every exit from the main code, including the leave used
                        // for suspension.
                        restoreFinallyBlock = tryBlock.AddChildBlock( null, NodePosition.After, null );
                        innerTryBlock.AddExceptionHandlerFinally( restoreFinallyBlock, NodePosition.After, null );
                    }
                    else
                    {
                        restoreFinallyBlock = null;
                    }

                    var initSequence = initBlock.AddInstructionSequence( null, NodePosition.After, null );
                    var statementSequence = mainBlock.AddInstructionSequence( null, NodePosition.After, null );
                    var resumeSequence = mainBlock.AddInstructionSequence( null, NodePosition.After, null );
                    var getResultSequence = mainBlock.AddInstructionSequence( null, NodePosition.After, null );
                    var finallySequence = finallyBlock.AddInstructionSequence( null, NodePosition.After, null );
                    var endFinallySequence = finallyBlock.AddInstructionSequence( null, NodePosition.After, null );
                    var catchSequence = catchBlock.AddInstructionSequence( null, NodePosition.After, null );
                    var setResultSequence = stateMachineDoneBlock.AddInstructionSequence( null, NodePosition.After, null );
                    var returnSequence = stateMachineDoneBlock.AddInstructionSequence( null, NodePosition.After, null );

                    #endregion


                    // The state field is copied into currentState once, at entry. Later branches
                    // and both finally blocks test this local. It is updated together with the
                    // field when the state is set to 0 or -1, but not on the writes of -2.
                    sequenceBuilder.AttachInstructionSequence( initSequence );

                    // Store the current state in a local variable.
                    var currentStateLocal = rootBlock.DefineLocalVariable( primaryModule.Cache.GetIntrinsic( IntrinsicType.Int32 ), "currentState" );
                    sequenceBuilder.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
                    sequenceBuilder.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    sequenceBuilder.EmitInstructionField( OpCodeNumber.Ldfld, stateField );
                    sequenceBuilder.EmitInstructionLocalVariable(  OpCodeNumber.Stloc, currentStateLocal );
                    sequenceBuilder.DetachInstructionSequence();

                    // When the state is 0, we are resuming after the await; otherwise invoke the advice.
                    sequenceBuilder.AttachInstructionSequence( statementSequence );
                    // State 0 means the previous call suspended at the await, so control skips the
                    // handler call and goes to the resume path. The kickoff sets the state to -1,
                    // so the first call always goes on to invoke the handler.
                    sequenceBuilder.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
                    sequenceBuilder.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, currentStateLocal );
                    sequenceBuilder.EmitBranchingInstruction( OpCodeNumber.Brfalse, resumeSequence );
                    // A nop carries the trampoline sequence point so that it has an instruction of
                    // its own just before the handler call.
                    sequenceBuilder.EmitSymbolSequencePoint( SymbolSequencePoint.TrampolineWithFinally );
                    sequenceBuilder.EmitInstruction( OpCodeNumber.Nop );

                    // this.__aspectInstance.OnInvokeAsync(this.aspectArgs);
                    var moveNextMethodMapping = new AsyncInterceptionMoveNextMethodMapping( methodMapping, stateMachineTypeDef, publicToMoveNextGenericMap, stateArgField );
                    // The MoveNext mapping resolves method context, such as the target instance,
                    // through the state machine's fields. This is what lets the aspect instance
                    // field be loaded from inside MoveNext.
                    MethodMappingWriter moveNextMethodMappingWriter = moveNextMethodMapping.CreateWriter();

                    // A static handler takes no aspect instance, so the aspect runtime instance is
                    // pushed only for instance handlers.
                    if ( !parent.handlerMethod.Method.IsStatic )
                    {
                        this.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( sequenceBuilder, moveNextMethodMappingWriter );
                    }

                    // The aspectArgs field, filled by the kickoff code, is the handler's only
                    // argument.
                    sequenceBuilder.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    sequenceBuilder.EmitInstructionField( OpCodeNumber.Ldfld, aspectArgsField );
                    // Callvirt is used only when the handler is virtual and neither the handler
                    // nor its declaring type is sealed; otherwise a direct call is emitted. The
                    // handler is instantiated on the aspect type.
                    sequenceBuilder.EmitInstructionMethod( this.parent.handlerMethod.Method.IsVirtual && !this.parent.handlerMethod.Method.IsSealed && !this.parent.handlerMethod.Method.DeclaringType.IsSealed ? OpCodeNumber.Callvirt : OpCodeNumber.Call, this.parent.handlerMethod.GetInstance( this.AspectWeaverInstance.AspectType ) );
                   
                    // Awaiter 
                    var awaiterMoveNextForCompletedLocal =  
                        mainBlock.DefineLocalVariable( parent.assets.TaskAwaiterType, "awaiter_1"   );

                    // The handler's return value is used as a Task. Task.GetAwaiter is called on
                    // it, and the awaiter is kept in a local so that IsCompleted and GetResult can
                    // be called on it by address.
                    sequenceBuilder.EmitInstructionMethod(OpCodeNumber.Callvirt, parent.assets.TaskGetAwaiterMethod);
                    sequenceBuilder.EmitInstructionLocalVariable(OpCodeNumber.Stloc, awaiterMoveNextForCompletedLocal);
                    sequenceBuilder.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
                    sequenceBuilder.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, awaiterMoveNextForCompletedLocal);
                    sequenceBuilder.EmitInstructionMethod(OpCodeNumber.Call, parent.assets.TaskAwaiterGetIsCompletedMethod);
                    // An already completed task skips suspension entirely and goes straight to
                    // GetResult.
                    sequenceBuilder.EmitBranchingInstruction(OpCodeNumber.Brtrue, getResultSequence);

                    //<>1__state = 0;
                    //__awaiter1 = awaiter_1;
                    sequenceBuilder.EmitInstruction(OpCodeNumber.Ldarg_0);
                    // Dup writes 0 both to currentState and to the state field. The local matters
                    // because the finally blocks test it as the leave below passes through them.
                    sequenceBuilder.EmitInstruction(OpCodeNumber.Ldc_I4_0);
                    sequenceBuilder.EmitInstruction(OpCodeNumber.Dup);
                    sequenceBuilder.EmitInstructionLocalVariable(OpCodeNumber.Stloc, currentStateLocal);
                    sequenceBuilder.EmitInstructionField(OpCodeNumber.Stfld, stateField);

                    // A private TaskAwaiter field is added to the state machine type to carry the
                    // awaiter across the suspension. MoveNext stores the awaiter in it before
                    // awaiting and reloads it on resume.
                    var awaitSourceField = new FieldDefDeclaration { Name = "<>u__1", Attributes = FieldAttributes.Private, FieldType = this.parent.assets.TaskAwaiterType };
                    stateMachineTypeDef.Fields.Add( awaitSourceField );
                    var awaitSourceFieldGeneric = GenericHelper.GetCanonicalGenericInstance( awaitSourceField );
                    // Marks the async yield point in the symbols, before the awaiter is saved and
                    // the continuation is scheduled.
                    sequenceBuilder.EmitSymbolAsyncYieldPoint();

                    sequenceBuilder.EmitInstruction(OpCodeNumber.Ldarg_0);
                    sequenceBuilder.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, awaiterMoveNextForCompletedLocal);
                    sequenceBuilder.EmitInstructionField(OpCodeNumber.Stfld, awaitSourceFieldGeneric);

                    // Prepare builder ref argument (stateMachine)

                    var moveNextMethodGeneratedStateMachineInstanceRef
                       = mainBlock.DefineLocalVariable( stateMachineType, "stateMachine" );
                    // AwaitUnsafeOnCompleted takes the state machine by reference, so this is
                    // copied into a local whose address can be passed.
                    sequenceBuilder.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    sequenceBuilder.EmitInstructionLocalVariable( OpCodeNumber.Stloc, moveNextMethodGeneratedStateMachineInstanceRef );

                    // Call AwaitUnsafeOnCompleted with ref: TaskAwaiter and state machine instance 
                    sequenceBuilder.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    // The builder is a field of the state machine and is passed by address, as are
                    // the awaiter and the state machine local. The builder then arranges for
                    // MoveNext to run again when the awaited task completes.
                    sequenceBuilder.EmitInstructionField( OpCodeNumber.Ldflda, builderFieldInstance );
                    sequenceBuilder.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, awaiterMoveNextForCompletedLocal );
                    sequenceBuilder.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, moveNextMethodGeneratedStateMachineInstanceRef );
                    sequenceBuilder.EmitInstructionMethod( OpCodeNumber.Call, awaitOnCompletedMethod );
                    // And stop processing
                    sequenceBuilder.EmitBranchingInstruction( OpCodeNumber.Leave, returnSequence );
                    sequenceBuilder.DetachInstructionSequence();

                    // Resume after the await.
                    sequenceBuilder.AttachInstructionSequence( resumeSequence );
                    // Resume path, reached by the branch on state 0. It reloads the saved awaiter,
                    // clears the field, and sets both the state and currentState back to -1 before
                    // falling into GetResult.
                    sequenceBuilder.EmitSymbolAsyncResumePoint();

                    sequenceBuilder.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    sequenceBuilder.EmitInstructionField( OpCodeNumber.Ldfld, awaitSourceFieldGeneric);
                    sequenceBuilder.EmitInstructionLocalVariable( OpCodeNumber.Stloc, awaiterMoveNextForCompletedLocal );


                    //this.<>u__1 = new TaskAwaiter();
                    sequenceBuilder.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    sequenceBuilder.EmitInstructionField( OpCodeNumber.Ldflda, awaitSourceFieldGeneric );
                    // Initobj resets the stored field to a default TaskAwaiter, so the field no
                    // longer refers to the awaited task.
                    sequenceBuilder.EmitInstructionType( OpCodeNumber.Initobj, this.parent.assets.TaskAwaiterType);

                    // stateMachine.state = -1;
                    sequenceBuilder.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    sequenceBuilder.EmitInstruction( OpCodeNumber.Ldc_I4_M1 );
                    sequenceBuilder.EmitInstruction( OpCodeNumber.Dup );
                    sequenceBuilder.EmitInstructionLocalVariable( OpCodeNumber.Stloc, currentStateLocal );
                    sequenceBuilder.EmitInstructionField( OpCodeNumber.Stfld, stateField );
                    sequenceBuilder.DetachInstructionSequence();

                    sequenceBuilder.AttachInstructionSequence(getResultSequence);

                    // awaiter.GetResult();
                    sequenceBuilder.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, awaiterMoveNextForCompletedLocal);
                    // GetResult rethrows a failure of the awaited task, which then reaches the
                    // outer catch. On success the state becomes -2 and a leave goes to SetResult,
                    // passing through both finally handlers on the way.
                    sequenceBuilder.EmitInstructionMethod(OpCodeNumber.Call, parent.assets.TaskAwaiterGetResultMethod);

                    // stateMachine.state = -2;
                    sequenceBuilder.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    sequenceBuilder.EmitInstructionInt32( OpCodeNumber.Ldc_I4, -2 );
                    sequenceBuilder.EmitInstructionField( OpCodeNumber.Stfld, stateField );

                    sequenceBuilder.EmitBranchingInstruction( OpCodeNumber.Leave, setResultSequence );
                    sequenceBuilder.DetachInstructionSequence();

                    // Finally block: only when the state is negative.
                    sequenceBuilder.AttachInstructionSequence(finallySequence);

                    //if(this.<>1__state >= 0)
                    sequenceBuilder.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, currentStateLocal);
                    // Inner finally. When currentState is 0 (suspended), it branches straight to
                    // endfinally; for a negative state it runs a nop under a Finally sequence
                    // point.
                    sequenceBuilder.EmitInstruction(OpCodeNumber.Ldc_I4_0);
                    sequenceBuilder.EmitBranchingInstruction(OpCodeNumber.Bge, endFinallySequence);
                    sequenceBuilder.EmitSymbolSequencePoint(SymbolSequencePoint.Finally);
                    sequenceBuilder.EmitInstruction(OpCodeNumber.Nop);
                    sequenceBuilder.DetachInstructionSequence();

                    sequenceBuilder.AttachInstructionSequence(endFinallySequence);
                    sequenceBuilder.EmitInstruction(OpCodeNumber.Endfinally);
                    sequenceBuilder.DetachInstructionSequence();

                    // Restore the advice arguments when the state machine is not suspended.
                    if ( restoreFinallyBlock != null )
                    {
                        // The restore is skipped while suspended (currentState 0), so the stored
                        // advice args remain for the resumed call. Trace: the handler's task
                        // completes at once, so currentState stays -1 and the restore runs. If the
                        // task is pending, currentState is 0 and the restore is skipped, then runs
                        // on the later call, after resume has set it to -1.
                        var restoreSequence = restoreFinallyBlock.AddInstructionSequence( null, NodePosition.After, null );
                        var restoreEndFinallySequence = restoreFinallyBlock.AddInstructionSequence( null, NodePosition.After, null );

                        sequenceBuilder.AttachInstructionSequence( restoreSequence );
                        sequenceBuilder.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, currentStateLocal );
                        sequenceBuilder.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
                        sequenceBuilder.EmitBranchingInstruction( OpCodeNumber.Bge, restoreEndFinallySequence );

                        // The values stored by the kickoff are read back from state machine
                        // fields. loadedFromContextStorage is null when the kickoff did not create
                        // that field.
                        var aspectArgsStorage = new StateMachineLocalStorage( aspectArgsField );
                        var loadedFromContextStorage = loadedFromContextFieldDef != null
                            ? new StateMachineLocalStorage( GenericHelper.GetCanonicalGenericInstance( loadedFromContextFieldDef ) )
                            : null;
                        var oldBindingStorage = new StateMachineLocalStorage( GenericHelper.GetCanonicalGenericInstance( oldBindingFieldDef ) );

                        // hasAdviceArgs is always true at this point, because this branch runs
                        // only when the restore block was created.
                        this.parent.adviceArgsBuilder.EmitRestoreAdviceArgs(
                            sequenceBuilder,
                            null,
                            null,
                            methodMapping,
                            hasAdviceArgs,
                            aspectArgsStorage,
                            loadedFromContextStorage,
                            typedBindingField,
                            oldBindingStorage,
                            this.parent.assets.AdviceArgsGetInstance );

                        sequenceBuilder.EmitInstruction( OpCodeNumber.Nop );
                        sequenceBuilder.DetachInstructionSequence();

                        sequenceBuilder.AttachInstructionSequence( restoreEndFinallySequence );
                        sequenceBuilder.EmitInstruction( OpCodeNumber.Endfinally );
                        sequenceBuilder.DetachInstructionSequence();
                    }

                    //<>t__builder.SetException(ex);
                    sequenceBuilder.AttachInstructionSequence(catchSequence);

                    // Catch path. The exception on the stack is saved, the state is set to -2, and
                    // the builder's SetException completes the returned task as faulted. The leave
                    // then goes to ret and bypasses SetResult.
                    var exceptionLocal = catchBlock.DefineLocalVariable( parent.assets.ExceptionType, "e" );
                    sequenceBuilder.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
                    sequenceBuilder.EmitInstructionLocalVariable( OpCodeNumber.Stloc, exceptionLocal );

                    //stateMachine.state = -2;
                    sequenceBuilder.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    sequenceBuilder.EmitInstructionInt32( OpCodeNumber.Ldc_I4, -2 );
                    sequenceBuilder.EmitInstructionField( OpCodeNumber.Stfld, stateField );

                    sequenceBuilder.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    sequenceBuilder.EmitInstructionField( OpCodeNumber.Ldflda, builderFieldInstance );
                    sequenceBuilder.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, exceptionLocal );
                    sequenceBuilder.EmitInstructionMethod( OpCodeNumber.Call, setExceptionMethod );

                    sequenceBuilder.EmitBranchingInstruction(OpCodeNumber.Leave, returnSequence);
                    sequenceBuilder.DetachInstructionSequence();

                    //<>t__builder.SetResult(...);
                    sequenceBuilder.AttachInstructionSequence( setResultSequence );
                    // Done path, reached only by the leave after GetResult. It sets state -2 and
                    // calls SetResult on the builder, with the typed return value read from
                    // aspectArgs for a generic result and with no argument for void.
                    sequenceBuilder.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
                    sequenceBuilder.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    sequenceBuilder.EmitInstructionInt32( OpCodeNumber.Ldc_I4, -2 );
                    sequenceBuilder.EmitInstructionField( OpCodeNumber.Stfld, stateField );
                    sequenceBuilder.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    sequenceBuilder.EmitInstructionField( OpCodeNumber.Ldflda, builderFieldInstance );

                    if ( !returnsVoid )
                    {
                        sequenceBuilder.EmitInstruction( OpCodeNumber.Ldarg_0 );
                        sequenceBuilder.EmitInstructionField( OpCodeNumber.Ldfld, aspectArgsField );
                        sequenceBuilder.EmitInstructionField( OpCodeNumber.Ldfld, typedReturnValueField );
                    }

                    sequenceBuilder.EmitInstructionMethod( OpCodeNumber.Call, setResultMethod );
                    sequenceBuilder.EmitInstruction( OpCodeNumber.Nop );
                    sequenceBuilder.DetachInstructionSequence();

                    // Done
                    sequenceBuilder.AttachInstructionSequence( returnSequence );
                    // Common exit for suspension, exception and completion; MoveNext itself
                    // returns no value.
                    sequenceBuilder.EmitInstruction( OpCodeNumber.Ret );
                    sequenceBuilder.DetachInstructionSequence();


                    // Register redirections 
                    context.AddRedirection( moveNextMethodRedirection );
                }
            }

            #region Private methods

            private MethodDefDeclaration AddStateMachineMethodImpl( TypeDefDeclaration stateMachineTypeDef, MethodDefDeclaration method)
            {
                // Copy definition of the implemented method

                MethodDefDeclaration newMethodDef = new()
                {
                    Name = method.Name,
                    Attributes = MethodAttributes.Final |
                        MethodAttributes.HideBySig |
                        MethodAttributes.NewSlot |
                        MethodAttributes.Private |
                        MethodAttributes.Virtual,
                    CallingConvention = CallingConvention.HasThis
                };

                stateMachineTypeDef.Methods.Add( newMethodDef );

                newMethodDef.InterfaceImplementations.Add(
                    method.Translate( stateMachineTypeDef.Module ) );

                for ( int ordinal = 0; ordinal < method.Parameters.Count; ordinal++ )
                {
                    ParameterDeclaration sourceParam = method.Parameters[ordinal];
                    ITypeSignature paramType = sourceParam.ParameterType.TranslateType( stateMachineTypeDef.Module );
                    ParameterDeclaration param = new ParameterDeclaration( sourceParam.Ordinal, sourceParam.Name, paramType );
                    newMethodDef.Parameters.Add( param );
                }

                var moveNextMethodRootInstructionBlock = newMethodDef.MethodBody.CreateInstructionBlock();
                newMethodDef.MethodBody.RootInstructionBlock = moveNextMethodRootInstructionBlock;

                return newMethodDef;
            }

            // Create the instructions to start a new AsyncStateMachine and launch it.
            private void EmitStateMachineKickOffMethod( MethodBodyTransformationContext context, 
                InstructionWriter instructionWriter, 
                AsyncInterceptionGeneratedStateMachine generatedStateMachine,
                ITypeSignature abstractBindingType, 
                InterceptionMethodMapping bindingMethodMapping, 
                IField bindingSingletonField,
                out FieldDefDeclaration aspectArgsFieldDef,
                out FieldDefDeclaration loadedFromContextFieldDef,
                out FieldDefDeclaration oldBindingFieldDef)
            {
                // Writes into the target's instruction block. It creates the state machine, sets
                // its builder and state, copies the advice args and binding into state machine
                // fields, starts the machine, and puts the builder's task into the context's
                // return variable. Because the kickoff sees the machine from the target method's
                // generic context, state machine members are reached through
                // moveNextToKickoffGenericMap.
                IStateMachineInfo stateMachineInfo = generatedStateMachine.StateMachineInfo;

                var stateMachineTypeDef = stateMachineInfo.StateMachineType;
                var publicToMoveNextGenericMap = stateMachineInfo.PublicToMoveNextGenericMap;
                var moveNextToKickoffGenericMap = generatedStateMachine.MoveNextToKickoffGenericMap;
                var asyncResultType = stateMachineInfo.AsyncResultType;
                var builderField = stateMachineInfo.AsyncMethodBuilderField;
                // The state field's definition is taken so that it can be instantiated again for
                // the kickoff context.
                var stateField = stateMachineInfo.StateField.GetFieldDefinition();
                var stateArgField = stateMachineInfo.InstanceField;
                var kickoffMethodBlock = context.InstructionBlock;
                var module = this.parent.AspectInfrastructureTask.Project.Module;
                bool returnsVoid = asyncResultType.IsIntrinsic( IntrinsicType.Void );

                // Prepare local variables and args
                var stateMachineType = stateMachineTypeDef.GetGenericInstance( moveNextToKickoffGenericMap );

                IMethod constructorInstance;
                IField bindingField;
                IMethod createMethod;
                IMethod startMethod;
                IMethod getTaskMethod;

                // Void results select the non-generic args class and builder. Start is generic in
                // the state machine, so in both branches it is instantiated with the kickoff-side
                // state machine type.
                if ( returnsVoid )
                {
                    // For void tasks
                    constructorInstance = parent.assets.AsyncMethodInterceptionArgsImplConstructor;
                    bindingField = parent.assets.AsyncMethodInterceptionArgsImplTypedBindingField;
                    createMethod = parent.assets.AsyncTaskMethodBuilderCreateMethod;
                    startMethod = parent.assets.AsyncTaskMethodBuilderStartMethod.GetGenericInstance(new GenericMap(module, null, new[] { stateMachineType }));
                    getTaskMethod = parent.assets.AsyncTaskMethodBuilderGetTaskMethod;
                }
                else
                {
                    // With Task<string> as an example, the map binds the type parameter to string.
                    // This gives AsyncMethodInterceptionArgsImpl<string>,
                    // AsyncTaskMethodBuilder<string>.Create and get_Task, and Start instantiated
                    // on the state machine. The result type is used here without applying
                    // publicToMoveNextGenericMap.
                    var genericMap =
                        new GenericMap(module, new[] { asyncResultType }, null);

                    constructorInstance = parent.assets.AsyncMethodInterceptionArgsImplGenericConstructor.GetGenericInstance(genericMap);
                    bindingField = parent.assets.AsyncMethodInterceptionArgsImplGenericTypedBindingField.GetGenericInstance(genericMap);
                    createMethod = parent.assets.AsyncTaskMethodBuilderGenericCreateMethod.GetGenericInstance(genericMap);
                    startMethod = parent.assets.AsyncTaskMethodBuilderGenericStartMethod.GetGenericInstance(new GenericMap(module, new[] { asyncResultType }, new[] { stateMachineType }));
                    getTaskMethod = parent.assets.AsyncTaskMethodBuilderGenericGetTaskMethod.GetGenericInstance(genericMap);

                }

                #region Create the state machine, set its method builder and state fields

                // As with MoveNext, the kickoff body's locals are zero-initialized.
                kickoffMethodBlock.MethodBody.MaxStack = -1;
                kickoffMethodBlock.MethodBody.InitLocalVariables = true;

                var local_stateMachine = kickoffMethodBlock.DefineLocalVariable( stateMachineType, "stateMachine" );
                // The builder local's type is the builder field type mapped into the kickoff
                // context. createMethodInstance holds the builder field instantiated for the
                // kickoff; Create's result is stored into it.
                var local_methodBuilder = kickoffMethodBlock.DefineLocalVariable( builderField.FieldType.MapGenericArguments( moveNextToKickoffGenericMap ), "methodBuilder" );
                var createMethodInstance = builderField.GetGenericInstance(moveNextToKickoffGenericMap);
                var stateFieldInstance = stateField.GetGenericInstance(moveNextToKickoffGenericMap);
                var initialOriginalMethodInstructions = kickoffMethodBlock.AddInstructionSequence( null, NodePosition.After, null );
                instructionWriter.AttachInstructionSequence( initialOriginalMethodInstructions );
                
                // Create the state machine, emit into transformed method
                instructionWriter.EmitInstructionMethod( OpCodeNumber.Newobj, generatedStateMachine.StateMachineConstructor.GetGenericInstance(moveNextToKickoffGenericMap));
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, local_stateMachine );
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, local_stateMachine );
                instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, createMethod );
                instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, createMethodInstance);
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, local_stateMachine );
                instructionWriter.EmitInstruction( OpCodeNumber.Ldc_I4_M1 );
                instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, stateFieldInstance );

                #endregion

                // Store the advice arguments and the previous binding into local storage.
                ILocalStorage abstractMethodBindingStorage = null;
                ILocalStorage loadedFromContextBindingStorage = null;
                // The old-binding local gets a debugger special name. The store call below must
                // set abstractMethodBindingStorage, which is read without a check afterwards,
                // while loadedFromContextBindingStorage may be left null.
                var oldBindingLocal = kickoffMethodBlock.DefineLocalVariable( abstractBindingType, DebuggerSpecialNames.GetDeclarationSpecialName( "oldBinding", null, DebuggerSpecialDeclarationKind.Other ) );

                var methodMapping = context.MethodMapping;
                var argumentsWriter = ArgumentsWriter.GetArgumentsWriter( methodMapping, 0, 0 );
                var methodMappingWriter = methodMapping.CreateWriter();
                var transformationMethod = (MethodDefDeclaration) context.TargetElement;
                // The target method instantiated with its mapping's generic map, translated into
                // its own module. It is passed as both the reflected method and the source of the
                // declaring type.
                IMethod originalGenericMethod = transformationMethod.GetGenericInstance( context.MethodMapping.GenericMap.Translate( transformationMethod.Module ));

                // The flag bits with values 1 and 2 each become a boolean that is true when the
                // bit is clear. For example, a flags value of 1 gives false for the first and true
                // for the second.
                this.parent.adviceArgsBuilder.EmitStoreAdviceArgsToLocal(
                    this.AspectWeaverInstance,
                    instructionWriter,
                    argumentsWriter,
                    methodMappingWriter,
                    bindingMethodMapping, 
                    ( (int) this.parent.adviceMethodOpt & 1 ) == 0,
                    ( (int) this.parent.adviceMethodOpt & 2 ) == 0,
                    (MetadataDeclaration) originalGenericMethod,
                    context.OriginalTargetElement,
                    ( (IMember) originalGenericMethod ).DeclaringType,
                    ref abstractMethodBindingStorage,
                    ref loadedFromContextBindingStorage,
                    oldBindingLocal,
                    constructorInstance,
                    bindingField,
                    bindingSingletonField,
                    null );

                // Store locals to generated state machine fields
                aspectArgsFieldDef = new FieldDefDeclaration { Name = "aspectArgs", Attributes = FieldAttributes.Public, FieldType = abstractMethodBindingStorage.Type.MapGenericArguments( publicToMoveNextGenericMap ) };
                // Each kickoff local is copied into a new public state machine field. Field types
                // are expressed in the state machine's own parameters through
                // publicToMoveNextGenericMap, while the stores here use the kickoff instantiation
                // of each field.
                stateMachineTypeDef.Fields.Add( aspectArgsFieldDef );
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, local_stateMachine );
                abstractMethodBindingStorage.EmitLoad( instructionWriter );
                instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, aspectArgsFieldDef.GetGenericInstance( moveNextToKickoffGenericMap ) );

                // The loadedFromContext field exists only when the store produced that storage;
                // its type is used without mapping. When the field is absent, MoveNext's restore
                // receives null for it.
                if ( loadedFromContextBindingStorage != null )
                {
                    loadedFromContextFieldDef = new FieldDefDeclaration { Name = "loadedFromContext", Attributes = FieldAttributes.Public, FieldType = loadedFromContextBindingStorage.Type };
                    stateMachineTypeDef.Fields.Add( loadedFromContextFieldDef );
                    instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, local_stateMachine );
                    loadedFromContextBindingStorage.EmitLoad( instructionWriter );
                    instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, loadedFromContextFieldDef.GetGenericInstance( moveNextToKickoffGenericMap ) );
                }
                else
                {
                    loadedFromContextFieldDef = null;
                }

                // The previous binding captured by the store call is kept in a field so that
                // MoveNext can pass it to the restore.
                oldBindingFieldDef = new FieldDefDeclaration { Name = "oldBinding", Attributes = FieldAttributes.Public, FieldType = oldBindingLocal.LocalVariable.Type.MapGenericArguments( publicToMoveNextGenericMap ) };
                stateMachineTypeDef.Fields.Add( oldBindingFieldDef );
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, local_stateMachine );
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, oldBindingLocal );
                instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, oldBindingFieldDef.GetGenericInstance( moveNextToKickoffGenericMap ) );

                // Store the instance.
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, local_stateMachine );
                // The target instance, as loaded by the method mapping, goes into the state
                // machine's instance field, which MoveNext's mapping reads.
                methodMappingWriter.EmitLoadInstance( false, instructionWriter );
                instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, stateArgField.GetGenericInstance( moveNextToKickoffGenericMap ) );

                // methodBuilder.Start(ref stateMachine);
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, local_stateMachine );
                // The builder field is copied into a local, and Start is called on the local's
                // address with the state machine local passed by reference. Start runs the first
                // MoveNext synchronously.
                instructionWriter.EmitInstructionField( OpCodeNumber.Ldfld, createMethodInstance );
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, local_methodBuilder );
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, local_methodBuilder );
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, local_stateMachine );
                instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, startMethod );

                // return stateMachine.<>t__builder.Task;
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, local_stateMachine );
                // The task is read through the address of the state machine's own builder field,
                // not the local copy. It is stored in the context's return variable rather than
                // returned directly.
                instructionWriter.EmitInstructionField( OpCodeNumber.Ldflda, createMethodInstance );
                instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, getTaskMethod );
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, context.ReturnValueVariable );
                instructionWriter.DetachInstructionSequence();
                
            }

            /// <summary>
            /// Builds the binding type whose InvokeAsync method receives the original body through
            /// a redirection. A void result uses the non-generic AsyncMethodBinding base and args
            /// type. Otherwise the generic base is instantiated with the result type, and the args
            /// type with that result mapped into the binding's generic context.
            /// </summary>
            private void CreateBindingType( MethodBodyTransformationContext context, InstructionWriter instructionWriter, ITypeSignature asyncResultType, out MethodBodyTransformationRedirection redirection, out ITypeSignature abstractBindingType, out InterceptionMethodMapping bindingMethodMapping, out IField bindingSingletonField )
            {
                MethodMapping methodMapping = context.MethodMapping;
                MethodDefDeclaration transformationMethod = (MethodDefDeclaration) context.TargetElement;
                var primaryModule = parent.AspectInfrastructureTask.Project.Module;

                bool isVoid = asyncResultType.IsIntrinsic( IntrinsicType.Void );

                IGenericMethodDefinition constructorTemplate;
                BindingTypeBuilder bindingTypeBuilder;
                IType targetResultType;

                // The original signature's return type, which is the task type itself, becomes
                // InvokeAsync's return type after mapping into the binding's context.
                var nonGenericReturnType = methodMapping.MethodSignature.ReturnType;

                if ( isVoid )
                {
                    constructorTemplate = parent.assets.MethodBindingConstructor;
                    abstractBindingType = constructorTemplate.DeclaringType;
                    bindingTypeBuilder = OtherBindingTypeBuilder.CreateBindingType( context, ((IMethod) context.OriginalTargetElement).Name, constructorTemplate, GenericMap.Empty );
                    targetResultType = parent.assets.AsyncMethodInterceptionArgsImplType;
                }
                else
                {
                    var genericMap = new GenericMap( primaryModule, new[] { asyncResultType }, null );
                    constructorTemplate = this.parent.assets.MethodBindingGenericConstructor;
                    abstractBindingType = ((IGenericTypeDefinition) constructorTemplate.DeclaringType).GetGenericInstance( genericMap );
                    bindingTypeBuilder = OtherBindingTypeBuilder.CreateBindingType( context, ((IMethod) context.OriginalTargetElement).Name, constructorTemplate, genericMap );

                    // CurrentToBindingGenericMap re-expresses a result type that uses the target's
                    // generic parameters in terms of the binding type's own parameters, before
                    // AsyncMethodInterceptionArgsImpl<> is instantiated.
                    var targetGenericArg = asyncResultType.MapGenericArguments( bindingTypeBuilder.CurrentToBindingGenericMap );
                    targetResultType = parent.assets.AsyncMethodInterceptionArgsImplGenericType.GetGenericInstance(
                        new GenericMap( primaryModule, new[] { targetGenericArg }, null ) );
                }

                var nonGenericReturnTypeTranslated = nonGenericReturnType.MapGenericArguments( bindingTypeBuilder.CurrentToBindingGenericMap );
                var bindingType = bindingTypeBuilder.Type;
                var bindingMethodSignature = methodMapping.MethodSignature.MapGenericArguments( bindingTypeBuilder.CurrentToBindingGenericMap );
                // The arguments writer is built against the binding signature, so argument types
                // match the binding's generic context.
                var argumentsWriter = ArgumentsWriter.GetArgumentsWriter( methodMapping, bindingMethodSignature );

                // Implementation
                MethodDefDeclaration method = new MethodDefDeclaration
                {
                    Attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.Virtual,
                    Name = "InvokeAsync",
                    CallingConvention = CallingConvention.HasThis
                };

                // The access bits FamANDAssem (2) and Family (4) combine to 6, the value of Public
                // in the member-access field. The method is also virtual and has an instance
                // receiver (HasThis).
                bindingType.Methods.Add( method );

                // Signature: it returns the task type and takes three parameters in ordinal order:
                // a pointer signature over object, the packed Arguments, and the advice args typed
                // as object.
                method.ReturnParameter = ParameterDeclaration.CreateReturnParameter( nonGenericReturnTypeTranslated );

                ParameterDeclaration instanceParameter = new ParameterDeclaration( 0, "instance", new PointerTypeSignature( primaryModule.Cache.GetIntrinsic( IntrinsicType.Object ), true ) );
                method.Parameters.Add( instanceParameter );

                ParameterDeclaration argumentsParameter = new ParameterDeclaration( 1, "arguments", parent.assets.ArgumentsType );
                method.Parameters.Add( argumentsParameter );

                var awaitingArgsParameter =
                    new ParameterDeclaration(2, "aspectArgs", primaryModule.Cache.GetIntrinsic(IntrinsicType.Object));
                method.Parameters.Add( awaitingArgsParameter );

                method.MethodBody = new MethodBodyDeclaration();
                method.MethodBody.RootInstructionBlock = method.MethodBody.CreateInstructionBlock();

                // When the binding method is in the same module, register it with the debugger service.
                if ( transformationMethod.Module == method.Module )
                {
                    // The service is requested with true and then used without a check. The
                    // binding method is linked to the target method only when both are in the same
                    // module.
                    IDebuggerExtensibilityService debuggerService = parent.AspectInfrastructureTask.Project.GetService<IDebuggerExtensibilityService>( true );
                    debuggerService.SetBindingMethod( transformationMethod, method );
                }

                // Load the arguments from the 'arguments' parameter of the binding method.
                argumentsWriter.SetLoadArgumentsAction( writer => writer.EmitInstructionParameter( OpCodeNumber.Ldarg, argumentsParameter ), primaryModule.Cache.GetType( typeof(Arguments) ) );

                // Create the method mapping of the binding method.
                bindingMethodMapping = new MethodInterceptionMethodMapping(
                    methodMapping,
                    bindingTypeBuilder.CurrentToBindingGenericMap,
                    argumentsWriter,
                    targetResultType,
                    parent.assets );

                // Two child blocks are created. The first is left empty and handed to the
                // redirection; the second returns returnImplLocal. Because the empty block comes
                // first, any code later put into it runs before that return.
                InstructionBlock rootBlock = method.MethodBody.RootInstructionBlock.AddChildBlock( null, NodePosition.After, null );
                var typeBindingCallingOriginalMethodBlock =  method.MethodBody.RootInstructionBlock.AddChildBlock( null, NodePosition.After, null );
                var typeBindingCallingOriginalMethodSequence = typeBindingCallingOriginalMethodBlock.AddInstructionSequence( null, NodePosition.After, null );

                instructionWriter.AttachInstructionSequence( typeBindingCallingOriginalMethodSequence );

                // Local with the debugger's return-value name. The final sequence returns it, and
                // it is passed to the redirection as well.
                var returnImplLocal = method.MethodBody.RootInstructionBlock.DefineLocalVariable( nonGenericReturnTypeTranslated, DebuggerSpecialNames.GetReturnValueVariableName( method.Domain ) );

                // return returnValue;
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, returnImplLocal );
                instructionWriter.EmitInstruction( OpCodeNumber.Ret );
                instructionWriter.DetachInstructionSequence();

                // The singleton field, instantiated through BindingToCalledGenericMap, for the
                // kickoff to hand to the advice-args store.
                bindingSingletonField = bindingTypeBuilder.SingletonField.GetGenericInstance( bindingTypeBuilder.BindingToCalledGenericMap );

                redirection = new MethodBodyTransformationRedirection( rootBlock, typeBindingCallingOriginalMethodSequence, bindingMethodMapping, returnImplLocal );
            }
            #endregion



        }


        /// <summary>
        /// The Asynchronous <see cref="MethodInterceptionMethodMapping"/>.
        /// </summary>
        private class MethodInterceptionMethodMapping : InterceptionMethodMapping
        {
            #region Constructors

            /// <summary>
            /// Configures the base with the async advice-args and MethodBase context items, the
            /// given args type, the MethodInterceptionArgs.get_Method getter and the MethodBase
            /// type.
            /// </summary>
            public MethodInterceptionMethodMapping(MethodMapping baseMethodMapping, GenericMap? directGenericMap, ArgumentsWriter argumentsWriter, ITypeSignature aspectArgsType, Assets assets)
                : base(baseMethodMapping, directGenericMap, argumentsWriter, MethodMappingContextItem.AsyncMethodInterceptionAdviceArgs, MethodMappingContextItem.MethodBase, aspectArgsType, assets.MethodInterceptionArgsGetMethod, baseMethodMapping.Module.Cache.GetType(typeof(MethodBase))  )
            {
            }

            #endregion

            /// <summary>
            /// Returns a new writer over this mapping on each call.
            /// </summary>
            public override MethodMappingWriter CreateWriter()
            {
                return new Writer(this);
            }

        }

        /// <summary>
        /// Advice-args builder for the async case. It uses the MethodBase reflection object kind,
        /// the MethodBase and async advice-args context items, and
        /// MethodInterceptionArgs.set_Method as the setter for the reflected method.
        /// </summary>
        private class AsyncMethodInterceptionAdviceArgsBuilder : InterceptionAdviceArgsBuilder
        {
            public AsyncMethodInterceptionAdviceArgsBuilder(AspectWeaverTask task) 
                : base(task, ReflectionObjectBuilder.MethodBase, MethodMappingContextItem.MethodBase, MethodMappingContextItem.AsyncMethodInterceptionAdviceArgs)
            {
                var module = task.Project.Module;
                // The setter lookup goes through the module cache's GetItem factory.
                SetReflectionObjectMethod = module.Cache.GetItem(() =>
                        module.FindMethod((INamedType) module.Cache.GetType(typeof(MethodInterceptionArgs)), "set_Method"));
            }

            private protected override IMethod SetReflectionObjectMethod { get; }
        }

        

        /// <summary>
        /// State machine generator for this transformation. The kickoff return type comes from the
        /// method mapping's signature, and one extra field is added to each generated machine.
        /// </summary>
        private class AsyncInterceptionStateMachineGenerator : BaseAsyncStateMachineGenerator<AsyncInterceptionGeneratedStateMachine>
        {
            private readonly MethodBodyTransformationContext context;

            public AsyncInterceptionStateMachineGenerator(MethodBodyTransformationContext context) : base(context.InstructionBlock.MethodBody.Method)
            {
                this.context = context;
            }

            protected override ITypeSignature GetKickoffReturnType()
            {
                return this.context.MethodMapping.MethodSignature.ReturnType;
            }

            protected override IEnumerable<FieldDefDeclaration> GetAdditionalStateMachineFields(AsyncInterceptionGeneratedStateMachine result)
            {
                // Adds a single private Int64 field named <>z__DebuggerId to the generated type.
                yield return new FieldDefDeclaration { Name = "<>z__DebuggerId", FieldType = this.module.Cache.GetIntrinsic(IntrinsicType.Int64), Attributes = FieldAttributes.Private };
            }
        }
        /// <summary>
        /// Result type of the generator. It adds nothing to GeneratedStateMachine and only gives
        /// the generator its own type argument.
        /// </summary>
        private class AsyncInterceptionGeneratedStateMachine : GeneratedStateMachine
        {
        }


        /// <summary>
        /// Runtime types, methods and fields used by the weaving, all resolved in the constructor
        /// and read-only afterwards. Each member pairs a runtime type with a method or field taken
        /// from it.
        /// </summary>
        private class Assets
        {
            public readonly IMethod TaskGetAwaiterMethod;
            public readonly IGenericMethodDefinition MethodBindingConstructor;
            public readonly IGenericMethodDefinition MethodBindingGenericConstructor;
            public readonly IMethod MethodInterceptionArgsGetMethod;
            public readonly IMethod AdviceArgsGetInstance;
            public readonly INamedType AsyncMethodInterceptionArgsImplType;
            public readonly IGenericMethodDefinition AsyncMethodInterceptionArgsImplConstructor;
            public readonly IField AsyncMethodInterceptionArgsImplTypedBindingField;
            public readonly IGenericTypeDefinition AsyncMethodInterceptionArgsImplGenericType;
            public readonly IGenericMethodDefinition AsyncMethodInterceptionArgsImplGenericConstructor;
            public readonly IField AsyncMethodInterceptionArgsImplGenericTypedBindingField;
            public readonly IField AsyncMethodInterceptionArgsImplGenericTypedReturnValueField;
            public readonly IGenericMethodDefinition AsyncTaskMethodBuilderCreateMethod;
            public readonly IGenericMethodDefinition AsyncTaskMethodBuilderStartMethod;
            public readonly IGenericMethodDefinition AsyncTaskMethodBuilderGetTaskMethod;
            /// <summary>
            /// Holds AwaitUnsafeOnCompleted. Implement instantiates it with TaskAwaiter and the
            /// state machine type as its method arguments.
            /// </summary>
            public readonly IGenericMethodDefinition AsyncTaskMethodBuilderAwaitOnCompletedMethod;
            public readonly IGenericMethodDefinition AsyncTaskMethodBuilderSetResultMethod;
            public readonly IGenericMethodDefinition AsyncTaskMethodBuilderSetExceptionMethod;
            public readonly IGenericMethodDefinition AsyncTaskMethodBuilderGenericCreateMethod;
            public readonly IGenericMethodDefinition AsyncTaskMethodBuilderGenericStartMethod;
            public readonly IGenericMethodDefinition AsyncTaskMethodBuilderGenericGetTaskMethod;
            public readonly IGenericMethodDefinition AsyncTaskMethodBuilderGenericAwaitOnCompletedMethod;
            public readonly IGenericMethodDefinition AsyncTaskMethodBuilderGenericSetResultMethod;
            public readonly IGenericMethodDefinition AsyncTaskMethodBuilderGenericSetExceptionMethod;
            /// <summary>
            /// TaskAwaiter serves every await, including those for generic results, because the
            /// handler's return value is awaited as a plain Task.
            /// </summary>
            public readonly ITypeSignature TaskAwaiterType;
            public readonly IMethod TaskAwaiterGetIsCompletedMethod;
            public readonly IMethod TaskAwaiterGetResultMethod;
            public readonly ITypeSignature ArgumentsType;
            public readonly ITypeSignature ExceptionType;

            /// <summary>
            /// Lookups are by name. .ctor and accessor names such as get_Task follow the metadata
            /// names of constructors and property getters. Generic members are looked up on the
            /// open types so that callers can instantiate them with a GenericMap.
            /// </summary>
            public Assets(ModuleDeclaration module)
            {
                ITypeSignature taskType = module.Cache.GetType(typeof(Task));
                this.TaskGetAwaiterMethod = module.FindMethod((INamedType) taskType, "GetAwaiter");

                INamedType methodBindingT = (INamedType) module.Cache.GetType(typeof(AsyncMethodBinding));
                this.MethodBindingConstructor = module.FindMethod(methodBindingT, ".ctor");

                IGenericTypeDefinition methodBindingTOfT = (IGenericTypeDefinition) module.Cache.GetType(typeof(AsyncMethodBinding<>));
                this.MethodBindingGenericConstructor = module.FindMethod((INamedType) methodBindingTOfT, ".ctor");

                INamedType methodInterceptionArgsT = (INamedType) module.Cache.GetType(typeof(MethodInterceptionArgs));
                this.MethodInterceptionArgsGetMethod = module.FindMethod(methodInterceptionArgsT, "get_Method");

                AdviceArgsGetInstance = module.FindMethod((INamedType) module.Cache.GetType(typeof(AdviceArgs)), "get_Instance");

                this.AsyncMethodInterceptionArgsImplType =
                    (INamedType) module.FindType(typeof(AsyncMethodInterceptionArgsImpl));

                this.AsyncMethodInterceptionArgsImplConstructor =
                    module.FindMethod(this.AsyncMethodInterceptionArgsImplType, ".ctor");

                this.AsyncMethodInterceptionArgsImplTypedBindingField =
                    module.FindField(this.AsyncMethodInterceptionArgsImplType, "TypedBinding");

                this.AsyncMethodInterceptionArgsImplGenericType =
                    (IGenericTypeDefinition) module.Cache.GetType(typeof(AsyncMethodInterceptionArgsImpl<>));

                this.AsyncMethodInterceptionArgsImplGenericConstructor =
                    module.FindMethod((INamedType) this.AsyncMethodInterceptionArgsImplGenericType, ".ctor");

                this.AsyncMethodInterceptionArgsImplGenericTypedBindingField =
                    module.FindField((INamedType) this.AsyncMethodInterceptionArgsImplGenericType, "TypedBinding");

                this.AsyncMethodInterceptionArgsImplGenericTypedReturnValueField =
                    module.FindField((INamedType) this.AsyncMethodInterceptionArgsImplGenericType, "TypedReturnValue");

                ITypeSignature asyncTaskMethodBuilderT = module.Cache.GetType(typeof(AsyncTaskMethodBuilder));

                this.AsyncTaskMethodBuilderCreateMethod =
                    module.FindMethod((INamedType) asyncTaskMethodBuilderT, "Create");

                this.AsyncTaskMethodBuilderStartMethod =
                    module.FindMethod((INamedType) asyncTaskMethodBuilderT, "Start");

                this.AsyncTaskMethodBuilderGetTaskMethod =
                    module.FindMethod((INamedType) asyncTaskMethodBuilderT, "get_Task");

                this.AsyncTaskMethodBuilderAwaitOnCompletedMethod =
                    module.FindMethod((INamedType) asyncTaskMethodBuilderT, "AwaitUnsafeOnCompleted");

                this.AsyncTaskMethodBuilderSetResultMethod =
                    module.FindMethod((INamedType) asyncTaskMethodBuilderT, "SetResult");
                
                this.AsyncTaskMethodBuilderSetExceptionMethod =
                    module.FindMethod((INamedType) asyncTaskMethodBuilderT, "SetException");

                ITypeSignature asyncTaskMethodBuilderTOfT = module.Cache.GetType(typeof(AsyncTaskMethodBuilder<>));

                this.AsyncTaskMethodBuilderGenericCreateMethod =
                    module.FindMethod((INamedType) asyncTaskMethodBuilderTOfT, "Create");

                this.AsyncTaskMethodBuilderGenericStartMethod =
                    module.FindMethod((INamedType) asyncTaskMethodBuilderTOfT, "Start");

                this.AsyncTaskMethodBuilderGenericGetTaskMethod =
                    module.FindMethod((INamedType) asyncTaskMethodBuilderTOfT, "get_Task");

                this.AsyncTaskMethodBuilderGenericAwaitOnCompletedMethod =
                    module.FindMethod((INamedType) asyncTaskMethodBuilderTOfT, "AwaitUnsafeOnCompleted");

                // The predicate keeps only the SetResult overload whose first parameter is the
                // builder's type parameter, so no other overload named SetResult can be selected.
                this.AsyncTaskMethodBuilderGenericSetResultMethod =
                    module.FindMethod((INamedType) asyncTaskMethodBuilderTOfT, "SetResult", 
                        methodDef => methodDef.Parameters[0].ParameterType.GetNakedType(TypeNakingOptions.Default) is GenericParameterTypeSignature );
                
                this.AsyncTaskMethodBuilderGenericSetExceptionMethod =
                    module.FindMethod((INamedType) asyncTaskMethodBuilderTOfT, "SetException");

                this.TaskAwaiterType = module.Cache.GetType(typeof(TaskAwaiter));
                this.TaskAwaiterGetIsCompletedMethod = module.FindMethod((INamedType) this.TaskAwaiterType, "get_IsCompleted");
                this.TaskAwaiterGetResultMethod = module.FindMethod((INamedType) this.TaskAwaiterType, "GetResult");
                ArgumentsType = module.Cache.GetType(typeof(Arguments));
                ExceptionType = module.Cache.GetType(typeof(Exception));
            }
        }
    }
}
