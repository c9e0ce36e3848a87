/*
 * Rewrites the MoveNext method of an async state machine in place so that advices can run around
 * each step, and exposes the new blocks, sequences and locals through its own result properties.
 * Restructure drives the work in a fixed order. It first locates the compiler's catch-protected
 * try block, then finds the final ret and the SetResult sequence, and wraps the try content in
 * nested blocks with entry and exit sequences. It then optionally defers AwaitOnCompleted calls
 * and captures awaited tasks, redirects the original branches, and finally writes the
 * step-completion dispatch. The flow, branch and await-call locals are shared between the entry
 * code, the inner exit sequences and that dispatch, which reads them to choose between completion,
 * an advice's awaiter and a replayed compiler call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.CodeWeaver
{
    // Written from its callers (StateMachineInfo.CreateMoveNextMethodBodyRestructurer, the state-machine transformation
    // context that reads its result) and from its subclass AsyncIteratorMoveNextBodyRestructurer (100), whose overrides
    // give its steps; the shape follows 100's IteratorMoveNextBodyRestructurer.

    /// <summary>
    /// Restructures the <c>MoveNext</c> method of a compiler-generated async state machine so that advices can wrap its
    /// steps. The content of the compiler's outer <c>try</c> (whose <c>catch</c> calls <c>SetException</c>) becomes the
    /// principal block, inside the <c>try</c>: a branch to the method's last <c>ret</c> (an await that suspends the
    /// method) sets the flow variable to 0, a branch to the completion (the sequence that calls <c>SetResult</c>) sets
    /// it to 1. After the advices, the step-completion target dispatches: on completion to <c>SetResult</c> (with the
    /// return value variable, the local that the compiler passes to it), on suspension to the awaiter of the advice
    /// that asked for one (the on-completed branches, chosen by the branch variable) or else to the compiler's
    /// <c>AwaitOnCompleted</c> call, which is deferred to that point when advices have awaiters, then to the <c>ret</c>.
    /// </summary>
    internal class AsyncMoveNextBodyRestructurer : IMethodBodyRestructurer<IAsyncMoveNextBodyRestructureResult>, IAsyncMoveNextBodyRestructureResult
    {
        /// <summary>
        /// Also read by the subclass. It gives the MoveNext method, the public async method named
        /// in error messages, the async result type and the generic map from the public method to
        /// MoveNext.
        /// </summary>
        protected readonly StateMachineInfo stateMachineInfo;
        /// <summary>
        /// Number of advices that supply their own awaiter. It sizes AdviceOnCompletedSequences
        /// and, when above zero, turns on the deferral of the compiler's AwaitOnCompleted calls and
        /// the awaitCall local.
        /// </summary>
        private readonly int customAwaitersCount;
        /// <summary>
        /// Flags tested with a bitwise AND in Restructure; each set flag adds the awaitedTask or
        /// the awaitedMethod local.
        /// </summary>
        private readonly AsyncMoveNextBodyRestructureOptions options;
        /// <summary>
        /// Filled in the order the calls are met in RewriteAwaitOnCompletedCalls. A call's index in
        /// this list is the value stored in the awaitCall local and the case of the replay switch
        /// written by EmitStepCompletion.
        /// </summary>
        private readonly List<DeferredAwaitCall> deferredAwaitCalls = new List<DeferredAwaitCall>();
        /// <summary>
        /// Set at the start of Restructure and read by FindReturnAndYieldInstructionSequences to
        /// skip sequences inside the compiler's try, so that scan must run after it is set.
        /// </summary>
        private InstructionBlock mainProtectedBlock;
        /// <summary>
        /// Stays null when customAwaitersCount is 0; then no await call is deferred and no replay
        /// switch is written.
        /// </summary>
        private LocalVariableSymbol deferredAwaitCallVariable;

        /// <summary>
        /// Only stores its arguments; all rewriting happens in Restructure.
        /// </summary>
        public AsyncMoveNextBodyRestructurer( StateMachineInfo stateMachineInfo, int customAwaitersCount, AsyncMoveNextBodyRestructureOptions asyncRestructureOptions )
        {
            this.stateMachineInfo = stateMachineInfo;
            this.customAwaitersCount = customAwaitersCount;
            this.options = asyncRestructureOptions;
        }

        /// <summary>
        /// True only once Restructure has run to its end; every failure before that throws
        /// AssertionFailedException instead.
        /// </summary>
        public bool Success { get; private set; }

        /// <summary>
        /// The block made by the first Nest around the original try content; it starts with the
        /// entry sequence and ends with the exit sequences.
        /// </summary>
        public InstructionBlock PrincipalBlock { get; private set; }

        /// <summary>
        /// No entry block is given: the entry code is the innerEntrySequence written inside the
        /// principal block.
        /// </summary>
        InstructionBlock IMethodBodyRestructureResult.EntryBlock => null;

        public InstructionBlock NextBlock { get; private set; }

        /// <summary>
        /// The last ret-only sequence of the method, the target of every suspension leave.
        /// </summary>
        public InstructionSequence ReturnBranchTarget { get; private set; }

        /// <summary>
        /// Either the local loaded just before SetResult or a local made by
        /// AddMethodReturnInstructionSequence; it stays null for a method without a result type.
        /// </summary>
        public LocalVariableSymbol ReturnValueVariable { get; private set; }

        /// <summary>
        /// Holds 0 after a suspension and 1 otherwise. The step-completion dispatch reads it first.
        /// </summary>
        public LocalVariableSymbol StateMachineFlowVariable { get; private set; }

        public InstructionSequence StateMachineStepCompletionBranchTarget { get; private set; }

        public LocalVariableSymbol StateMachineInstanceVariable { get; private set; }

        /// <summary>
        /// A value from 0 to customAwaitersCount - 1 selects an advice's on-completed sequence in
        /// the dispatch switch; -1, written at each entry, selects none.
        /// </summary>
        public LocalVariableSymbol OnCompletedBranchVariable { get; private set; }

        /// <summary>
        /// One per custom awaiter, in index order. Each is followed in its block by a sequence that
        /// leaves to the return target, so code written here falls through into that leave.
        /// </summary>
        public InstructionSequence[] AdviceOnCompletedSequences { get; private set; }

        /// <summary>
        /// Subtracted from the branch variable before the switch; with 0 the value is used
        /// unchanged.
        /// </summary>
        public int AdviceOnCompletedSequencesStartIndex => 0;

        /// <summary>
        /// Null unless ExposeAwaitedTask is set; it receives the task on which GetAwaiter is
        /// called.
        /// </summary>
        public LocalVariableSymbol AwaitedTaskVariable { get; private set; }

        /// <summary>
        /// Null unless ExposeAwaitedMethod is set; it receives the method whose call produced the
        /// awaited task, or null when that call is not the instruction just before.
        /// </summary>
        public LocalVariableSymbol AwaitedMethodVariable { get; private set; }

        /// <summary>
        /// The instance is its own result, so the returned object is this and its properties are
        /// meaningful only after the call.
        /// </summary>
        public IAsyncMoveNextBodyRestructureResult Restructure( InstructionWriter instructionWriter )
        {
            MethodDefDeclaration moveNextMethod = this.stateMachineInfo.MoveNextMethod;
            MethodBodyDeclaration methodBody = moveNextMethod.MethodBody;
            InstructionBlock rootBlock = methodBody.RootInstructionBlock;
            ModuleDeclaration module = moveNextMethod.Module;
            WeavingHelper weavingHelper = new WeavingHelper( module );

            methodBody.MaxStack = -1;
            // The method's locals, including those defined below, are then zero-initialised on
            // entry.
            methodBody.InitLocalVariables = true;

            // The search is breadth-first, so the shallowest block whose first handler is a catch
            // clause is taken.
            this.mainProtectedBlock = FindMainProtectedBlock( rootBlock );
            if ( this.mainProtectedBlock == null )
            {
                throw new AssertionFailedException( $"The try block of the MoveNext() method of the async method {this.stateMachineInfo.PublicMethod} was not found." );
            }

            // The flow, branch and awaitCall locals are all Int32 and defined in the root block,
            // so they are visible from every nested block created below.
            ITypeSignature int32Type = module.Cache.GetIntrinsic( IntrinsicType.Int32 );
            this.StateMachineFlowVariable = rootBlock.DefineLocalVariable( int32Type, DebuggerSpecialNames.GetVariableSpecialName( module.Domain, "flow", DebuggerSpecialVariableKind.ShortLived ) );
            this.OnCompletedBranchVariable = rootBlock.DefineLocalVariable( int32Type, DebuggerSpecialNames.GetVariableSpecialName( module.Domain, "onCompletedBranch", DebuggerSpecialVariableKind.ShortLived ) );
            // Typed with the canonical generic instance of the state machine type, so a generic
            // state machine is referenced through its own type parameters.
            this.StateMachineInstanceVariable = rootBlock.DefineLocalVariable(
                GenericHelper.GetCanonicalGenericInstance( this.stateMachineInfo.StateMachineType ),
                DebuggerSpecialNames.GetVariableSpecialName( module.Domain, "stateMachine", DebuggerSpecialVariableKind.ShortLived ) );

            // Each requested exposure adds one local; ExposeAwaitedTaskAndMethod writes to such a
            // local only when it is non-null.
            if ( ( this.options & AsyncMoveNextBodyRestructureOptions.ExposeAwaitedTask ) != 0 )
            {
                this.AwaitedTaskVariable = rootBlock.DefineLocalVariable( module.Cache.GetType( typeof(Task) ), DebuggerSpecialNames.GetVariableSpecialName( module.Domain, "awaitedTask", DebuggerSpecialVariableKind.ShortLived ) );
            }

            if ( ( this.options & AsyncMoveNextBodyRestructureOptions.ExposeAwaitedMethod ) != 0 )
            {
                this.AwaitedMethodVariable = rootBlock.DefineLocalVariable( module.Cache.GetType( typeof(MethodBase) ), DebuggerSpecialNames.GetVariableSpecialName( module.Domain, "awaitedMethod", DebuggerSpecialVariableKind.ShortLived ) );
            }

            // One reader serves every scan and rewrite below; each helper jumps to its block and
            // enters and leaves its own sequence.
            using ( InstructionReader reader = new InstructionReader( methodBody, true ) )
            {
                // The scan walks back from the end of rootBlock, and mainProtectedBlock must
                // already be set for it to skip the try content.
                this.FindReturnAndYieldInstructionSequences( reader, rootBlock, out InstructionSequence returnSequence, out List<InstructionSequence> yieldSequences );

                // Without a ret-only sequence there is no target for suspensions, so the
                // restructuring stops here.
                if ( yieldSequences.Count == 0 )
                {
                    throw new AssertionFailedException( $"The return instruction of the MoveNext() method of the async method {this.stateMachineInfo.PublicMethod} was not found." );
                }

                // When no sequence outside the try calls SetResult, a completion sequence is added
                // before the final ret.
                if ( returnSequence == null )
                {
                    returnSequence = this.AddMethodReturnInstructionSequence( instructionWriter, yieldSequences );
                }

                // At most one sequence is collected, so this is the final ret of the method.
                InstructionSequence yieldTarget = yieldSequences[yieldSequences.Count - 1];
                this.ReturnBranchTarget = yieldTarget;

                // The null test keeps a variable that AddMethodReturnInstructionSequence may have
                // just created, instead of scanning for a SetResult call that is not there.
                // Example: a Task<int> method whose completion runs ldloc V_1 and then call
                // SetResult gets V_1.
                if ( this.IsReturnValueVariableExpected() && this.ReturnValueVariable == null )
                {
                    this.ReturnValueVariable = FindSetResultArgument( reader, returnSequence )
                                               ?? throw new AssertionFailedException( $"The result variable of the async method {this.stateMachineInfo.PublicMethod} was not found." );
                }

                // The content of the compiler's try block becomes the principal block.
                InstructionBlock originalPrincipalBlock = MoveContentToChildBlock( this.mainProtectedBlock );
                originalPrincipalBlock.Comment = "ModifiedAsync:originalPrincipalBlock";

                // The first Nest gives the block that becomes PrincipalBlock, and a second Nest on
                // that block gives NextBlock.
                InstructionBlock manualInnerBlock = originalPrincipalBlock.Nest();
                this.PrincipalBlock = manualInnerBlock;
                this.PrincipalBlock.Comment = "ModifiedAsync:innerBlock";
                this.NextBlock = manualInnerBlock.Nest();
                this.NextBlock.Comment = "ModifiedAsync:nextBlock";

                // The entry block is placed before all existing content of the principal block, so
                // its sequence runs first on every call of MoveNext.
                InstructionBlock innerEntryBlock = manualInnerBlock.AddChildBlock( null, NodePosition.Before, null );
                InstructionSequence innerEntrySequence = innerEntryBlock.AddInstructionSequence( null, NodePosition.After, null );
                innerEntrySequence.Comment = "ModifiedAsync:innerEntrySequence";

                // The exit block goes after the content. Its three sequences are appended in the
                // order yield, return, exit, so the return sequence falls through into the exit
                // sequence while the yield sequence leaves to it.
                InstructionBlock innerExitBlock = manualInnerBlock.AddChildBlock( null, NodePosition.After, null );
                InstructionSequence innerYieldSequence = innerExitBlock.AddInstructionSequence( null, NodePosition.After, null );
                innerYieldSequence.Comment = "ModifiedAsync:innerYieldSequence";
                InstructionSequence innerReturnSequence = innerExitBlock.AddInstructionSequence( null, NodePosition.After, null );
                innerReturnSequence.Comment = "ModifiedAsync:innerReturnSequence";
                InstructionSequence innerExitSequence = innerExitBlock.AddInstructionSequence( null, NodePosition.After, null );
                innerExitSequence.Comment = "ModifiedAsync:innerExitSequence";
                // Kept in a field because EmitInnerYieldSequence, which a subclass may override,
                // writes its leave to this sequence.
                this.innerExitSequence = innerExitSequence;

                // The step completion, after the advices, stays in the compiler's try block.
                InstructionBlock stepCompletionBlock = this.mainProtectedBlock.AddChildBlock( null, NodePosition.After, null );
                // The first child of the step-completion block holds the dispatch;
                // EmitStepCompletion later adds the replay, advice and completed blocks after it.
                this.StateMachineStepCompletionBranchTarget = stepCompletionBlock.AddChildBlock().AddInstructionSequence();
                this.StateMachineStepCompletionBranchTarget.Comment = "ModifiedAsync:StateMachineStepCompletionBranchTarget";

                // The awaitCall local exists only when deferral is on; it selects which stored
                // call to replay.
                if ( this.customAwaitersCount > 0 )
                {
                    this.deferredAwaitCallVariable = rootBlock.DefineLocalVariable( int32Type, DebuggerSpecialNames.GetVariableSpecialName( module.Domain, "awaitCall", DebuggerSpecialVariableKind.ShortLived ) );
                }

                // The awaited task and method are exposed, and the compiler's await calls deferred, before the branches
                // of the original code are mapped.
                if ( this.customAwaitersCount > 0 || this.AwaitedTaskVariable != null || this.AwaitedMethodVariable != null )
                {
                    // Deferral and exposure share one pass, with ExposeAwaitedTaskAndMethod
                    // offered each instruction that is not deferred; yieldTarget becomes the end
                    // sequence of every deferred call.
                    this.RewriteAwaitOnCompletedCalls( reader, instructionWriter, originalPrincipalBlock, yieldTarget, this.ExposeAwaitedTaskAndMethod );
                }

                // Entry: the step completes unless a branch says it suspends.
                instructionWriter.AttachInstructionSequence( innerEntrySequence );
                instructionWriter.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
                instructionWriter.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 1 );
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.StateMachineFlowVariable );
                // -1 lets the advice switch fall through when no advice asks for its awaiter.
                instructionWriter.EmitInstructionInt32( OpCodeNumber.Ldc_I4, -1 );
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.OnCompletedBranchVariable );
                if ( this.deferredAwaitCallVariable != null )
                {
                    // -1 likewise marks that no compiler await call was deferred in this step, so
                    // the replay switch falls through.
                    instructionWriter.EmitInstructionInt32( OpCodeNumber.Ldc_I4, -1 );
                    instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.deferredAwaitCallVariable );
                }

                instructionWriter.DetachInstructionSequence();

                this.EmitInnerYieldSequence( innerYieldSequence, instructionWriter );

                instructionWriter.AttachInstructionSequence( innerReturnSequence );
                instructionWriter.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
                // Branches to the completion land here: flow is set to 1, and since no leave is
                // written the sequence falls through into innerExitSequence.
                instructionWriter.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 1 );
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.StateMachineFlowVariable );
                instructionWriter.DetachInstructionSequence();

                InstructionSequence mappedYieldTarget = innerYieldSequence;
                // A set keeps the yield lookup cheap in the mapping function, which is called for
                // each branch target.
                HashSet<InstructionSequence> yieldSet = new HashSet<InstructionSequence>( yieldSequences );
                // Example of the mapping: a br to returnSequence becomes a branch to
                // innerReturnSequence, a leave to the final ret becomes one to innerYieldSequence,
                // and a branch to any other sequence keeps its target.
                this.RewriteMoveNextBranchingInstructions(
                    weavingHelper,
                    reader,
                    instructionWriter,
                    originalPrincipalBlock,
                    innerYieldSequence,
                    sequence => sequence == returnSequence ? innerReturnSequence : yieldSet.Contains( sequence ) ? mappedYieldTarget : sequence );

                // This must run last: it sizes the replay switch from deferredAwaitCalls, which is
                // complete only after the rewrite above.
                this.EmitStepCompletion( instructionWriter, stepCompletionBlock, returnSequence, yieldTarget );
            }

            // Reached only when nothing above has thrown.
            this.Success = true;
            return this;
        }

        /// <summary>
        /// Written in Restructure before EmitInnerYieldSequence reads it.
        /// </summary>
        private InstructionSequence innerExitSequence;

        /// <summary>
        /// Finds the sequence where the method completes (the one that calls <c>SetResult</c>, out of the compiler's try
        /// block) and the sequences where it returns after suspending (the last <c>ret</c> of the method).
        /// </summary>
        protected virtual void FindReturnAndYieldInstructionSequences(
            InstructionReader instructionReader,
            InstructionBlock originalPrincipalBlock,
            out InstructionSequence returnSequence,
            out List<InstructionSequence> yieldSequences )
        {
            returnSequence = null;
            yieldSequences = new List<InstructionSequence>();

            // Walks every sequence of the method from the last one backwards, so the first matches
            // found are the last ones in the method.
            for ( InstructionSequence sequence = originalPrincipalBlock.FindLastInstructionSequence(); sequence != null; sequence = sequence.PreviousDeepSequence )
            {
                // Only sequences outside the compiler's try can be taken as the completion or the
                // final ret.
                if ( IsInside( sequence, this.mainProtectedBlock ) )
                {
                    continue;
                }

                instructionReader.JumpToInstructionBlock( sequence.ParentInstructionBlock );
                instructionReader.EnterInstructionSequence( sequence );
                // A ret with only nops beside it marks a ret-only sequence; a call named SetResult
                // marks the completion.
                bool hasReturn = false, hasOther = false, callsSetResult = false;
                while ( instructionReader.ReadInstruction() )
                {
                    Instruction instruction = instructionReader.CurrentInstruction;
                    switch ( instruction.OpCodeNumber )
                    {
                        case OpCodeNumber.Ret:
                            hasReturn = true;
                            break;

                        case OpCodeNumber.Nop:
                            break;

                        case OpCodeNumber.Call:
                        case OpCodeNumber.Callvirt:
                            hasOther = true;
                            if ( instruction.MethodOperand?.Name == "SetResult" )
                                callsSetResult = true;
                            break;

                        default:
                            hasOther = true;
                            break;
                    }
                }

                instructionReader.LeaveInstructionSequence();

                // The Count test keeps only the first ret-only sequence met. Example: with
                // ret-only sequences S3 and S7, S7 is met first and S3 is skipped.
                if ( hasReturn && !hasOther && yieldSequences.Count == 0 )
                {
                    sequence.Comment = "ModifiedAsync:yieldSequence";
                    yieldSequences.Add( sequence );
                }
                else if ( callsSetResult && returnSequence == null )
                {
                    // The first sequence met that calls SetResult, that is the last in the method,
                    // is the completion. No sequence can be both, because a SetResult call sets
                    // hasOther.
                    sequence.Comment = "ModifiedAsync:returnSequence";
                    returnSequence = sequence;
                }
            }
        }

        /// <summary>Whether the method gives a value to <c>SetResult</c> (whose variable is then the return value variable).</summary>
        protected virtual bool IsReturnValueVariableExpected()
        {
            // An async void method has no result type.
            ITypeSignature resultType = this.stateMachineInfo.AsyncResultType;
            // False for a null result type or void, true for any other result type.
            return resultType != null && !resultType.IsIntrinsic( IntrinsicType.Void );
        }

        /// <summary>
        /// Gives the completion sequence when the method has none (its end cannot be reached: it always throws, and the
        /// compiler wrote no <c>SetResult</c>): a branch to the final return, before it, with a new return value variable.
        /// Only an advice that swallows the exception reaches it, and the task is then left uncompleted.
        /// </summary>
        protected virtual InstructionSequence AddMethodReturnInstructionSequence( InstructionWriter instructionWriter, List<InstructionSequence> yieldSequences )
        {
            // The new sequence goes right before the final ret in the same block and only branches
            // to it, so reaching it ends the step without SetResult.
            InstructionSequence yieldSequence = yieldSequences[yieldSequences.Count - 1];
            InstructionSequence sequence = yieldSequence.ParentInstructionBlock.AddInstructionSequence( null, NodePosition.Before, yieldSequence );
            sequence.Comment = "ModifiedAsync:returnSequence";
            instructionWriter.AttachInstructionSequence( sequence );
            instructionWriter.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
            instructionWriter.EmitBranchingInstruction( OpCodeNumber.Br, yieldSequence );
            instructionWriter.DetachInstructionSequence();

            if ( this.IsReturnValueVariableExpected() )
            {
                // The new local takes the result type as seen from MoveNext, with the public
                // method's generic parameters mapped through PublicToMoveNextGenericMap.
                this.ReturnValueVariable = yieldSequence.MethodBody.RootInstructionBlock.DefineLocalVariable(
                    this.stateMachineInfo.AsyncResultType.MapGenericArguments( this.stateMachineInfo.PublicToMoveNextGenericMap ),
                    DebuggerSpecialNames.GetReturnValueVariableName( yieldSequence.MethodBody.Method.Domain ) );
            }

            return sequence;
        }

        /// <summary>
        /// Rewrites the instructions of <paramref name="block"/> and its children: with awaiters of advices, each call of the
        /// builder's <c>AwaitOnCompleted</c> or <c>AwaitUnsafeOnCompleted</c> keeps its arguments (references) in locals and
        /// is made at the step completion, unless an advice gives its own awaiter; an instruction that
        /// <paramref name="customInstructionHandler"/> handles is written by it. Returns the number of calls deferred.
        /// </summary>
        protected virtual int RewriteAwaitOnCompletedCalls( InstructionReader reader, InstructionWriter writer, InstructionBlock block,
            InstructionSequence onCompletedEndSequence,
            Func<InstructionReader, InstructionWriter, bool>? customInstructionHandler = null, int callsRewritten = 0 )
        {
            // Children and sequences are copied into lists first, so the loops run over a fixed
            // snapshot while the sequences are rewritten.
            List<InstructionBlock> children = new List<InstructionBlock>();
            for ( InstructionBlock child = block.FirstChildBlock; child != null; child = child.NextSiblingBlock )
                children.Add( child );

            // Children are handled before the block's own sequences, and the running count is
            // passed down and back through the recursion.
            foreach ( InstructionBlock child in children )
            {
                callsRewritten = this.RewriteAwaitOnCompletedCalls( reader, writer, child, onCompletedEndSequence, customInstructionHandler, callsRewritten );
            }

            List<InstructionSequence> sequences = new List<InstructionSequence>();
            for ( InstructionSequence sequence = block.FirstInstructionSequence; sequence != null; sequence = sequence.NextSiblingSequence )
                sequences.Add( sequence );

            foreach ( InstructionSequence sequence in sequences )
            {
                reader.JumpToInstructionBlock( block );
                reader.EnterInstructionSequence( sequence );
                // Each sequence is rewritten in place: the reader enters it while the writer is
                // attached to it.
                writer.AttachInstructionSequence( sequence );

                while ( reader.ReadInstruction() )
                {
                    Instruction instruction = reader.CurrentInstruction;

                    // Deferral applies only when some advice has its own awaiter; otherwise the
                    // call goes to the handler or is copied.
                    if ( this.customAwaitersCount > 0 && IsAwaitOnCompletedCall( instruction ) )
                    {
                        IMethod method = instruction.MethodOperand;
                        GenericMap methodMap = method.GetGenericContext( GenericContextOptions.None );
                        IMethodSignature signature = method;
                        InstructionBlock rootBlock = block.MethodBody.RootInstructionBlock;

                        // Three locals per call: a pointer to the builder's declaring type, and
                        // locals of the two parameter types with the method's generic arguments
                        // mapped, one for the awaiter and one for the state machine.
                        DeferredAwaitCall call = new DeferredAwaitCall
                        {
                            Method = method,
                            Builder = rootBlock.DefineLocalVariable( new PointerTypeSignature( method.DeclaringType, true ), "awaitBuilder" ),
                            Awaiter = rootBlock.DefineLocalVariable( signature.GetParameterType( 0 ).MapGenericArguments( methodMap ), "awaitAwaiter" ),
                            StateMachine = rootBlock.DefineLocalVariable( signature.GetParameterType( 1 ).MapGenericArguments( methodMap ), "awaitStateMachine" ),
                            EndSequence = onCompletedEndSequence
                        };

                        // The call's sequence point is kept on the stores that replace it.
                        if ( instruction.SymbolSequencePoint != null )
                            writer.EmitSymbolSequencePoint( instruction.SymbolSequencePoint );

                        // The arguments were pushed as builder, awaiter, state machine, so they
                        // are popped in the reverse order.
                        writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, call.StateMachine );
                        writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, call.Awaiter );
                        writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, call.Builder );
                        // The index is read before the Add, so the first deferred call gets 0, the
                        // second 1, and so on; at run time only the call on the path taken stores
                        // its index.
                        writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, this.deferredAwaitCalls.Count );
                        writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.deferredAwaitCallVariable );

                        this.deferredAwaitCalls.Add( call );
                        callsRewritten++;
                    }
                    else if ( customInstructionHandler == null || !customInstructionHandler( reader, writer ) )
                    {
                        // Any other instruction is copied unchanged, unless the handler has
                        // already written it and returned true.
                        instruction.Write( writer );
                    }
                }

                writer.DetachInstructionSequence( false );
                reader.LeaveInstructionSequence();
            }

            return callsRewritten;
        }

        /// <summary>
        /// Writes the sequence that the branches of a suspension reach: the flow variable is set to 0.
        /// </summary>
        protected virtual void EmitInnerYieldSequence( InstructionSequence innerYieldSequence, InstructionWriter instructionWriter )
        {
            instructionWriter.AttachInstructionSequence( innerYieldSequence );
            instructionWriter.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
            // 0 tells the dispatch that the step suspends rather than completes.
            instructionWriter.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 0 );
            instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.StateMachineFlowVariable );
            instructionWriter.EmitBranchingInstruction( OpCodeNumber.Leave, this.innerExitSequence );
            instructionWriter.DetachInstructionSequence();
        }

        /// <summary>
        /// Maps the branches of the original code: those to the completion and to the final return go to the inner
        /// return and yield sequences (<paramref name="mapInstructionSequence"/>).
        /// </summary>
        protected virtual void RewriteMoveNextBranchingInstructions( WeavingHelper weavingHelper,
            InstructionReader instructionReader, InstructionWriter instructionWriter,
            InstructionBlock mainProtectedBlock, InstructionSequence innerYieldSequence,
            Func<InstructionSequence, InstructionSequence>? mapInstructionSequence )
        {
            // The mainProtectedBlock parameter here is the original principal block passed by
            // Restructure, not the field of the same name.
            weavingHelper.RewriteBranchingInstructions( instructionReader, instructionWriter, mainProtectedBlock, innerYieldSequence, null, true, mapInstructionSequence );
        }

        /// <summary>Whether the sequence has an instruction.</summary>
        protected static bool HasInstruction( InstructionSequence instructionSequence, InstructionReader reader )
        {
            // The finally leaves the reader outside the sequence even if reading throws, so a
            // later scan can enter another sequence.
            reader.JumpToInstructionBlock( instructionSequence.ParentInstructionBlock );
            reader.EnterInstructionSequence( instructionSequence );

            try
            {
                return reader.ReadInstruction();
            }
            finally
            {
                reader.LeaveInstructionSequence();
            }
        }

        private void EmitStepCompletion( InstructionWriter writer, InstructionBlock stepCompletionBlock, InstructionSequence returnSequence, InstructionSequence yieldTarget )
        {
            // Added at the end of the step-completion block. The replay and advice blocks below
            // are each inserted just before it, so the order becomes dispatch, replays, advices,
            // completed.
            InstructionSequence completedSequence = stepCompletionBlock.AddChildBlock().AddInstructionSequence();

            // One replay block per deferred call, in index order.
            InstructionSequence[] replaySequences = new InstructionSequence[this.deferredAwaitCalls.Count];
            for ( int i = 0; i < replaySequences.Length; i++ )
                replaySequences[i] = stepCompletionBlock.AddChildBlock( null, NodePosition.Before, completedSequence.ParentInstructionBlock ).AddInstructionSequence();

            this.AdviceOnCompletedSequences = new InstructionSequence[this.customAwaitersCount];
            for ( int i = 0; i < this.customAwaitersCount; i++ )
            {
                // The advice writes its AwaitOnCompleted call in the first sequence; the second goes to the return.
                InstructionBlock adviceBlock = stepCompletionBlock.AddChildBlock( null, NodePosition.Before, completedSequence.ParentInstructionBlock );
                this.AdviceOnCompletedSequences[i] = adviceBlock.AddInstructionSequence();
                this.AdviceOnCompletedSequences[i].Comment = "ModifiedAsync:adviceOnCompletedSequence(" + i + ")";
                this.EmitLeave( writer, adviceBlock.AddInstructionSequence(), yieldTarget );
            }

            // if ( flow != 0 ) goto completed;
            writer.AttachInstructionSequence( this.StateMachineStepCompletionBranchTarget );
            writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
            // Any non-zero flow means completion; 0 means the step suspends and execution falls
            // through to the switches.
            writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.StateMachineFlowVariable );
            writer.EmitBranchingInstruction( OpCodeNumber.Brtrue, completedSequence );

            // The awaiter of an advice, when one asked for it.
            if ( this.customAwaitersCount > 0 )
            {
                // Worked case: with two custom awaiters and the branch variable at 1, 1 - 0 = 1
                // selects AdviceOnCompletedSequences[1]. At -1 the switch, which treats its
                // operand as unsigned, falls through.
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.OnCompletedBranchVariable );
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, this.AdviceOnCompletedSequencesStartIndex );
                writer.EmitInstruction( OpCodeNumber.Sub );
                writer.EmitSwitchInstruction( this.AdviceOnCompletedSequences );
            }

            // Otherwise the compiler's own call, when it was deferred.
            if ( replaySequences.Length > 0 )
            {
                // Worked case: awaitCall at 1 jumps to replay sequence 1. At -1, when no call was
                // deferred in this step, execution falls through to the leave below.
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.deferredAwaitCallVariable );
                writer.EmitSwitchInstruction( replaySequences );
            }

            // Reached when neither switch jumps. When deferral is off, the compiler's call has
            // already been made in place.
            writer.EmitBranchingInstruction( OpCodeNumber.Leave, yieldTarget );
            writer.DetachInstructionSequence();

            for ( int i = 0; i < replaySequences.Length; i++ )
            {
                DeferredAwaitCall call = this.deferredAwaitCalls[i];
                writer.AttachInstructionSequence( replaySequences[i] );
                writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
                // The stored builder pointer, awaiter and state machine are pushed in the original
                // order, and the call is made as it was written.
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, call.Builder );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, call.Awaiter );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, call.StateMachine );
                writer.EmitInstructionMethod( OpCodeNumber.Call, call.Method );
                // EndSequence is the yield target given to RewriteAwaitOnCompletedCalls, with
                // yieldTarget as a fallback.
                writer.EmitBranchingInstruction( OpCodeNumber.Leave, call.EndSequence ?? yieldTarget );
                writer.DetachInstructionSequence();
            }

            // Completion: SetResult with the return value variable.
            this.EmitLeave( writer, completedSequence, returnSequence );
        }

        private void EmitLeave( InstructionWriter writer, InstructionSequence sequence, InstructionSequence target )
        {
            // Each sequence written here holds only a hidden sequence point and a leave, used to
            // exit the blocks toward the completion or the final ret.
            writer.AttachInstructionSequence( sequence );
            writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
            writer.EmitBranchingInstruction( OpCodeNumber.Leave, target );
            writer.DetachInstructionSequence();
        }

        /// <summary>
        /// Before a call of <c>GetAwaiter</c> on a task, keeps the task (and the method whose call gave it, when the
        /// instruction before is that call) in the awaited-task and awaited-method variables.
        /// </summary>
        private bool ExposeAwaitedTaskAndMethod( InstructionReader reader, InstructionWriter writer )
        {
            Instruction instruction = reader.CurrentInstruction;
            // A call that is not GetAwaiter on a Task type is remembered below as the possible
            // producer of the next awaited task.
            if ( instruction.OpCodeNumber is OpCodeNumber.Call or OpCodeNumber.Callvirt )
            {
                IMethod method = instruction.MethodOperand;
                // Task<T> also passes the IsAssignableTo test; other awaitable types are not
                // captured.
                if ( method != null && method.Name == "GetAwaiter" && method.DeclaringType.IsAssignableTo( method.Module.Cache.GetType( typeof(Task) ) ) )
                {
                    if ( this.AwaitedTaskVariable != null )
                    {
                        // dup copies the task into the local while leaving it on the stack for
                        // GetAwaiter.
                        writer.EmitInstruction( OpCodeNumber.Dup );
                        writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.AwaitedTaskVariable );
                    }

                    if ( this.AwaitedMethodVariable != null )
                    {
                        // Example: call Foo followed by callvirt Task.GetAwaiter gives Foo. If any
                        // instruction other than nop comes between them, such as a stloc, the
                        // local gets null.
                        IMethod awaitedMethod = this.lastCalledMethod;
                        if ( awaitedMethod != null )
                        {
                            // Both the method token and its declaring type's token are passed, so
                            // GetMethodFromHandle can resolve a method of a generic type.
                            writer.EmitInstructionMethod( OpCodeNumber.Ldtoken, awaitedMethod );
                            writer.EmitInstructionType( OpCodeNumber.Ldtoken, awaitedMethod.DeclaringType );
                            writer.EmitInstructionMethod( OpCodeNumber.Call, method.Module.Cache.MethodBaseGetMethodFromHandle2() );
                        }
                        else
                        {
                            writer.EmitInstruction( OpCodeNumber.Ldnull );
                        }

                        writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.AwaitedMethodVariable );
                    }

                    // The GetAwaiter call is written after the captures, and the handler returns
                    // true so the caller does not copy it a second time.
                    instruction.Write( writer );
                    this.lastCalledMethod = null;
                    return true;
                }

                this.lastCalledMethod = method;
            }
            else if ( instruction.OpCodeNumber != OpCodeNumber.Nop )
            {
                this.lastCalledMethod = null;
            }

            return false;
        }

        /// <summary>
        /// Shared across sequences and blocks during the rewrite; set and cleared only by
        /// ExposeAwaitedTaskAndMethod.
        /// </summary>
        private IMethod lastCalledMethod;

        private static bool IsAwaitOnCompletedCall( Instruction instruction )
        {
            if ( instruction.OpCodeNumber is not ( OpCodeNumber.Call or OpCodeNumber.Callvirt ) )
                return false;

            IMethod method = instruction.MethodOperand;
            // Matched by name, generic instance and two parameters, which covers both builder
            // methods on any builder type.
            return method != null && method.IsGenericInstance && ( method.Name == "AwaitUnsafeOnCompleted" || method.Name == "AwaitOnCompleted" ) &&
                   method.ParameterCount == 2;
        }

        private static LocalVariableSymbol FindSetResultArgument( InstructionReader reader, InstructionSequence returnSequence )
        {
            LocalVariableSymbol lastLoaded = null;
            reader.JumpToInstructionBlock( returnSequence.ParentInstructionBlock );
            reader.EnterInstructionSequence( returnSequence );
            try
            {
                while ( reader.ReadInstruction() )
                {
                    Instruction instruction = reader.CurrentInstruction;
                    // The uncompressed form folds ldloc.0 to ldloc.3 and ldloc.s into Ldloc, so
                    // every short form is caught.
                    UncompressedInstructionInt32 uncompressed = instruction.GetUncompressedInstructionInt32();
                    if ( uncompressed.OpCodeNumber == OpCodeNumber.Ldloc )
                    {
                        // When the instruction has no symbol operand, the local is looked up by
                        // its index.
                        lastLoaded = instruction.LocalVariableSymbolOperand ?? reader.GetLocalVariableSymbol( uncompressed.Operand, true );
                    }
                    else if ( instruction.OpCodeNumber is OpCodeNumber.Call or OpCodeNumber.Callvirt && instruction.MethodOperand?.Name == "SetResult" )
                    {
                        return lastLoaded;
                    }
                    else if ( instruction.OpCodeNumber != OpCodeNumber.Nop )
                    {
                        // Any other instruction breaks the pattern, so only a local loaded
                        // directly before SetResult, with only nops between, is returned. Example:
                        // ldloc V_1 then call SetResult gives V_1, while ldloc V_1, box, call
                        // SetResult gives null.
                        lastLoaded = null;
                    }
                }
            }
            finally
            {
                reader.LeaveInstructionSequence();
            }

            // A sequence without a SetResult call gives null, and Restructure then throws.
            return null;
        }

        /// <summary>The outermost block protected by a catch handler: the compiler's try block.</summary>
        private static InstructionBlock FindMainProtectedBlock( InstructionBlock rootBlock )
        {
            Queue<InstructionBlock> queue = new Queue<InstructionBlock>();
            queue.Enqueue( rootBlock );
            while ( queue.Count > 0 )
            {
                InstructionBlock block = queue.Dequeue();
                // Only the first handler is tested. Clause is a plain catch, so a try whose first
                // handler is a finally, fault or filter is passed over.
                if ( block.IsProtected && block.FirstExceptionHandler.Options == ExceptionHandlingClauseOptions.Clause )
                    return block;

                for ( InstructionBlock child = block.FirstChildBlock; child != null; child = child.NextSiblingBlock )
                    queue.Enqueue( child );
            }

            return null;
        }

        private static bool IsInside( InstructionSequence sequence, InstructionBlock block )
        {
            // The sequence's own parent counts, so a sequence directly in the block is inside it.
            for ( InstructionBlock parent = sequence.ParentInstructionBlock; parent != null; parent = parent.ParentBlock )
            {
                if ( parent == block )
                    return true;
            }

            return false;
        }

        /// <summary>Moves the content of a block (its children or its sequences) into a new child block, which it returns.</summary>
        private static InstructionBlock MoveContentToChildBlock( InstructionBlock block )
        {
            InstructionBlock content = block.MethodBody.CreateInstructionBlock();
            // A block holds either sequences or child blocks, and the branch moves whichever it
            // has.
            if ( block.HasInstructionSequences )
            {
                // The sequences are collected first, because adding a sequence to the new block
                // takes it out of this one and its sibling link would no longer lead through the
                // old list.
                List<InstructionSequence> sequences = new List<InstructionSequence>();
                for ( InstructionSequence sequence = block.FirstInstructionSequence; sequence != null; sequence = sequence.NextSiblingSequence )
                    sequences.Add( sequence );
                foreach ( InstructionSequence sequence in sequences )
                    content.AddInstructionSequence( sequence );
            }
            else
            {
                List<InstructionBlock> children = new List<InstructionBlock>();
                for ( InstructionBlock child = block.FirstChildBlock; child != null; child = child.NextSiblingBlock )
                    children.Add( child );
                foreach ( InstructionBlock child in children )
                    content.AddChildBlock( child );
            }

            // The new block becomes the block's only content, so the try region keeps its place
            // while its code moves one level down.
            block.AddChildBlock( content );
            return content;
        }

        /// <summary>
        /// One deferred AwaitOnCompleted or AwaitUnsafeOnCompleted call: the generic method called
        /// and the three locals that hold its arguments until the replay.
        /// </summary>
        private sealed class DeferredAwaitCall
        {
            public IMethod Method;
            public LocalVariableSymbol Builder;
            public LocalVariableSymbol Awaiter;
            public LocalVariableSymbol StateMachine;
            /// <summary>
            /// The leave target after the replayed call.
            /// </summary>
            public InstructionSequence EndSequence;
        }
    }
}
