/*
 * Chooses how a method body gets wrapped with advice code, and adapts that advice for
 * compiler-generated state machines. When state-machine-aware wrapping is requested, Create wraps
 * the caller's advices in an iterator or async adapter before handing them to
 * MethodBodyWrappingStrategy. The strategy then queries the adapter's Has* flags and calls its
 * Implement* methods. Each adapter emits IL guards around the user's advice, built from
 * InstructionBlocks and InstructionSequences that branch on the state machine's flow variable and
 * on bool locals. This lets entry, exit, success, resume and yield advice run on the correct
 * passes through the state machine. An iterator adapter keeps lazily defined flag locals that its
 * three Implement methods share.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.AspectWeaver.MethodBodyWrapping
{
    /// <summary>
    /// Builds wrapping strategies. Apart from the project reference kept from construction, it
    /// holds no state, so each Create call stands alone and gets its own adapter instance.
    /// </summary>
    internal sealed class MethodBodyWrappingStrategyFactory : IMethodBodyWrappingStrategyFactory, IService
    {
        private readonly IProject project;

        public MethodBodyWrappingStrategyFactory(IProject project)
        {
            this.project = project;
        }

        /// <summary>
        /// Returns a strategy over either the given advices or an adapter around them. The adapter
        /// forwards to the user advices and adds state-machine guard code. Kinds not matched by the
        /// switch get the plain advices unchanged.
        /// </summary>
        public IMethodBodyWrappingStrategy Create(
                                                MethodBodyTransformationContext context,
                                                MethodBodyWrappingOptions options,
                                                IMethodBodyWrappingAdvices advices)
        {
            // Without this option, the advices go to the strategy untouched, even for state
            // machine methods.
            if (options.IsStateMachineAwareTransformation)
            {
                // When the option is set, context.StateMachine is dereferenced directly, so it
                // must be present.
                IStateMachineInfo stateMachineInfo = context.StateMachine.StateMachineInfo;
                // Any kind other than Iterator, Async or AsyncIterator leaves advices as they
                // were.
                switch (stateMachineInfo.Kind)
                {
                    case StateMachineKind.Iterator:
                        advices = new IteratorStateMachineAdvicesAdapter(advices);
                        break;
                    // Async methods and async iterators share one adapter, so both get the same
                    // flow-variable and resumeFlag guards.
                    case StateMachineKind.Async:
                    case StateMachineKind.AsyncIterator:
                        advices = new AsyncStateMachineAdvicesAdapter(advices);
                        break;
                }
            }

            // Because the strategy receives the adapter, every Has* query and Implement* call it
            // makes passes through the guard logic below.
            return new MethodBodyWrappingStrategy(context, advices);
        }

        /// <summary>
        /// Adapter for async and async-iterator state machines. Exit and success code is guarded by
        /// the flow variable. Entry code is split by a resumeFlag local into a first-entry branch
        /// and a resume branch.
        /// </summary>
        private class AsyncStateMachineAdvicesAdapter : BaseStateMachineAdvicesAdapter
        {
            public AsyncStateMachineAdvicesAdapter(IMethodBodyWrappingAdvices userAdvices)
                : base(userAdvices)
            {
            }

            /// <summary>
            /// Exit wrapping is requested exactly when the user has exit advice; unlike the
            /// iterator adapter, no flag bookkeeping depends on it.
            /// </summary>
            public override bool HasOnExitAdvice
                => userAdvices.HasOnExitAdvice;

            /// <summary>
            /// Success wrapping is also needed for yield advice alone, because
            /// ImplementOnSuccessAdvice is where the yield branch is emitted.
            /// </summary>
            public override bool HasOnSuccessAdvice
                => userAdvices.HasOnSuccessAdvice
                || stateMachineWrappingAdvices.HasOnYieldAdvice;

            /// <summary>
            /// Entry wrapping is requested whenever any of these advices exist, so
            /// ImplementOnEntryAdvice runs and emits the resumeFlag logic even when the user has no
            /// entry advice of their own.
            /// </summary>
            public override bool HasOnEntryAdvice
                => userAdvices.HasOnEntryAdvice
                || stateMachineWrappingAdvices.HasOnResumeAdvice
                || stateMachineWrappingAdvices.HasOnYieldAdvice
                || userAdvices.HasOnSuccessAdvice
                || userAdvices.HasOnExitAdvice;

            /// <summary>
            /// Forwards unchanged in effect, but through a new context carrying only Context,
            /// block, writer, redirection and exception type. Any other values of the incoming
            /// context are not passed on.
            /// </summary>
            public override void ImplementOnExceptionAdvice(
                                               MethodBodyWrappingAdviseContext adviseContext)
                => userAdvices.ImplementOnExceptionAdvice(
                        new MethodBodyWrappingAdviseContext(
                                                        adviseContext.Context,
                                                          instructionBlock: adviseContext.InstructionBlock,
                                                          instructionWriter: adviseContext.InstructionWriter,
                                                          redirection: adviseContext.Redirection,
                                                          exceptionType: adviseContext.ExceptionType));

            /// <summary>
            /// Same forwarding as the exception advice: a rebuilt context with the five values, and
            /// no added guard code.
            /// </summary>
            public override void ImplementOnExceptionFilterAdvice(
                                               MethodBodyWrappingAdviseContext adviseContext)
                => userAdvices.ImplementOnExceptionFilterAdvice(
                        new MethodBodyWrappingAdviseContext(
                                                        adviseContext.Context,
                                                          instructionBlock: adviseContext.InstructionBlock,
                                                          instructionWriter: adviseContext.InstructionWriter,
                                                          redirection: adviseContext.Redirection,
                                                          exceptionType: adviseContext.ExceptionType));

            /// <summary>
            /// Emits a guard so the user's exit advice is skipped when the state machine's flow
            /// variable equals 0. Example: flow variable 3 falls through into the advice block;
            /// flow variable 0 branches to the final sequence.
            /// </summary>
            public override void ImplementOnExitAdvice(
                                               MethodBodyWrappingAdviseContext adviseContext)
            {
                // Outer, ifStmt (holding the advice block) and final are children of the given
                // block. They are laid out in creation order, so falling out of the guard lands in
                // the advice block and the final sequence follows it.
                InstructionBlock
                            outerInstructionBlock = adviseContext
                                .InstructionBlock
                                .AddChildBlock(null, NodePosition.After),
                            ifStmtInstructionBlock = adviseContext
                                .InstructionBlock
                                .AddChildBlock(null, NodePosition.After),
                            advisesInstructionBlock = ifStmtInstructionBlock
                                .AddChildBlock(null, NodePosition.After),
                            finalInstructionBlock = adviseContext
                                .InstructionBlock
                                .AddChildBlock(null, NodePosition.After);

                // The guard code goes in the outer sequence. The empty final sequence serves only
                // as the branch target that skips the advice.
                InstructionSequence
                    outerInstructionSequence = outerInstructionBlock
                            .AddInstructionSequence(null, NodePosition.After),
                    finalInstructionSequence = finalInstructionBlock
                            .AddInstructionSequence(null, NodePosition.After);
                InstructionWriter instructionWriter = adviseContext.InstructionWriter;

                // A hidden sequence point keeps the debugger from stepping into this generated
                // comparison.
                instructionWriter.AttachInstructionSequence(outerInstructionSequence);
                instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
                instructionWriter.EmitInstructionLocalVariable(
                    OpCodeNumber.Ldloc,
                    adviseContext.Context.StateMachine.FlowVariable);
                instructionWriter.EmitInstructionInt32(OpCodeNumber.Ldc_I4, 0);
                instructionWriter.EmitBranchingInstruction(
                    OpCodeNumber.Beq,
                    finalInstructionSequence);
                // The writer is detached before it is handed to the user advice, which receives
                // this same writer to fill advisesInstructionBlock.
                instructionWriter.DetachInstructionSequence();

                // The new context has no exception type. It points the user at the block between
                // the guard and the final target, so whatever the user emits runs only when the
                // flow variable is non-zero.
                var onExitAdviseContext = new MethodBodyWrappingAdviseContext(
                            adviseContext.Context,
                            instructionBlock: advisesInstructionBlock,
                            instructionWriter: instructionWriter,
                            redirection: adviseContext.Redirection);
                // Called unconditionally here, since HasOnExitAdvice mirrors the user's flag.
                userAdvices.ImplementOnExitAdvice(onExitAdviseContext);
            }

            /// <summary>
            /// Emits a two-way split on the flow variable. A non-zero value runs the user's success
            /// advice and then jumps past the yield branch. A value of 0 skips to the yield branch.
            /// Example: flow variable 0 branches to the empty sequence in finalIfInstructionBlock
            /// and falls into the yield advice in finalElseInstructionBlock.
            /// </summary>
            public override void ImplementOnSuccessAdvice(
                                               MethodBodyWrappingAdviseContext adviseContext)
            {
                // ifStmtIf holds the success advice block followed by a block for the jump-out.
                // ifStmtFinal holds an empty landing block followed by the yield block. final ends
                // everything. The order of emission below does not change this layout.
                InstructionBlock
                            outerInstructionBlock = adviseContext
                                .InstructionBlock
                                .AddChildBlock(null, NodePosition.After),
                            ifStmtIfInstructionBlock = adviseContext
                                .InstructionBlock
                                .AddChildBlock(null, NodePosition.After),
                            ifStmtAdvisesInstructionBlock = ifStmtIfInstructionBlock
                                .AddChildBlock(null, NodePosition.After),
                            ifStmtElseInstructionBlock = ifStmtIfInstructionBlock
                                .AddChildBlock(null, NodePosition.After),
                            ifStmtFinalInstructionBlock = adviseContext
                                .InstructionBlock
                                .AddChildBlock(null, NodePosition.After),
                            finalIfInstructionBlock = ifStmtFinalInstructionBlock
                                .AddChildBlock(null, NodePosition.After),
                            finalElseInstructionBlock = ifStmtFinalInstructionBlock
                                .AddChildBlock(null, NodePosition.After),
                            finalInstructionBlock = adviseContext
                                .InstructionBlock
                                .AddChildBlock(null, NodePosition.After);

                // Despite its name, ifStmtElseInstructionSequence sits in finalIfInstructionBlock
                // and marks the start of the zero-flow path. finalInstructionSequence is the
                // common exit.
                InstructionSequence
                              outerInstructionSequence = outerInstructionBlock
                                .AddInstructionSequence(null, NodePosition.After),
                              ifStmtElseInstructionSequence = finalIfInstructionBlock
                                 .AddInstructionSequence(null, NodePosition.After),
                              finalInstructionSequence = finalInstructionBlock
                                 .AddInstructionSequence(null, NodePosition.After);
                InstructionWriter instructionWriter = adviseContext.InstructionWriter;

                instructionWriter.AttachInstructionSequence(outerInstructionSequence);
                instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
                instructionWriter.EmitInstructionLocalVariable(
                    OpCodeNumber.Ldloc,
                    adviseContext.Context.StateMachine.FlowVariable);
                instructionWriter.EmitInstructionInt32(OpCodeNumber.Ldc_I4, 0);
                // Equal to 0 means the yield path, which skips the success advice entirely.
                instructionWriter.EmitBranchingInstruction(
                    OpCodeNumber.Beq,
                    ifStmtElseInstructionSequence);
                instructionWriter.DetachInstructionSequence();

                // This sequence is created after the advice block but lives in
                // ifStmtElseInstructionBlock, which is laid out after it. The unconditional jump
                // therefore runs after the success advice and keeps the non-zero path out of the
                // yield block.
                InstructionSequence ifStmtThenInstructionSequence = ifStmtElseInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After);
                instructionWriter.AttachInstructionSequence(ifStmtThenInstructionSequence);
                instructionWriter.EmitBranchingInstruction(
                    OpCodeNumber.Br,
                    finalInstructionSequence);
                instructionWriter.DetachInstructionSequence();

                // With no user success advice (success wrapping was requested only for yield), the
                // advice block stays empty. The non-zero path then goes straight to the jump to
                // final.
                if (userAdvices.HasOnSuccessAdvice)
                {
                    var onSuccessAdviseContext = new MethodBodyWrappingAdviseContext(
                        adviseContext.Context,
                        instructionBlock: ifStmtAdvisesInstructionBlock,
                        instructionWriter: instructionWriter,
                        redirection: adviseContext.Redirection);
                    userAdvices.ImplementOnSuccessAdvice(onSuccessAdviseContext);
                }

                // The yield advice is placed in finalElseInstructionBlock, reached only by the
                // zero-flow branch.
                if (stateMachineWrappingAdvices.HasOnYieldAdvice)
                {
                    var onYieldAdviseContext = new MethodBodyWrappingAdviseContext(
                        adviseContext.Context,
                        instructionBlock: finalElseInstructionBlock,
                        instructionWriter: instructionWriter,
                        redirection: adviseContext.Redirection);
                    stateMachineWrappingAdvices.ImplementOnYieldAdvice(onYieldAdviseContext);
                }
            }

            /// <summary>
            /// Defines a bool resumeFlag and emits: if the flag is set, run resume advice;
            /// otherwise run the user's entry advice, re-test the flag, and, if it is still false,
            /// set it and skip resume. Example: flag false and entry advice leaves it false gives
            /// entry advice, then flag set true, then jump to final. Flag true gives resume advice
            /// only.
            /// </summary>
            public override void ImplementOnEntryAdvice(
                                               MethodBodyWrappingAdviseContext adviseContext)
            {
                // The local is scoped to the given block. It is also handed to the user's entry
                // advice, which may read or store it.
                ILocalStorage resumeFlagLocal =
                    adviseContext.Context.MethodMapping.DefineLocalStorage(
                        adviseContext.Context.TargetElement.Module.Cache.GetType(typeof(bool)),
                        adviseContext.InstructionBlock,
                        "resumeFlag",
                        true);

                // Layout in order: the test, the entry branch (user advice block), the re-test,
                // the flag store, the resume branch (empty landing plus resume advice block), and
                // the final target.
                InstructionBlock
                    outerInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    ifStmtThenInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    ifStmtAdvisesInstructionBlock = ifStmtThenInstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    ifStmtElseInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    finalElseInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    finalIfInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    finalIfAdviseInstructionBlock = finalIfInstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    finalIfResumeStatementInstructionBlock = finalIfInstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    finalInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After);

                    // The sequence names do not follow their blocks. ifStmtElseInstructionSequence
                    // holds the re-test. ifStmtThenInstructionSequence, inside
                    // finalElseInstructionBlock, holds the flag store.
                    // ifStmtIfInstructionSequence, inside finalIfAdviseInstructionBlock, is the
                    // resume target.
                    InstructionSequence
                    outerInstructionSquence = outerInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After),
                    ifStmtElseInstructionSequence = ifStmtElseInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After),
                    ifStmtThenInstructionSequence = finalElseInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After),
                    ifStmtIfInstructionSequence = finalIfAdviseInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After),
                    finalInstructionSequence = finalInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After);

                // if (!resumeFlag)
                InstructionWriter instructionWriter = adviseContext.InstructionWriter;
                instructionWriter.AttachInstructionSequence(outerInstructionSquence);
                // A true flag jumps over the entry branch to the resume branch.
                resumeFlagLocal.EmitLoad(instructionWriter);
                instructionWriter.EmitBranchingInstruction(
                    OpCodeNumber.Brtrue,
                    ifStmtIfInstructionSequence);
                instructionWriter.DetachInstructionSequence();

                // The flag is tested again after the entry advice block, because that advice
                // receives resumeFlagLocal and may have set it. If it did, control goes to the
                // resume branch instead of being marked and skipped.
                instructionWriter.AttachInstructionSequence(ifStmtElseInstructionSequence);
                resumeFlagLocal.EmitLoad(instructionWriter);
                instructionWriter.EmitBranchingInstruction(
                    OpCodeNumber.Brtrue,
                    ifStmtIfInstructionSequence);
                instructionWriter.DetachInstructionSequence();

                // resumeFlag = true;
                instructionWriter.AttachInstructionSequence(ifStmtThenInstructionSequence);
                resumeFlagLocal.EmitStore(instructionWriter,
                                          writer => writer.EmitInstruction(OpCodeNumber.Ldc_I4_1));
                // After marking the flag on a first entry, the jump to final keeps the resume
                // advice from also running on that pass.
                instructionWriter.EmitBranchingInstruction(
                    OpCodeNumber.Br,
                    finalInstructionSequence);
                instructionWriter.DetachInstructionSequence();

                // The entry advice is emitted only if the user has it. Otherwise its block stays
                // empty and control falls straight into the re-test.
                if (userAdvices.HasOnEntryAdvice)
                {
                    var onEntryAdviseContext = new MethodBodyWrappingAdviseContext(
                        adviseContext.Context,
                        instructionBlock: ifStmtAdvisesInstructionBlock,
                        instructionWriter: instructionWriter,
                        redirection: adviseContext.Redirection,
                        stateMachineResumeFlagStorage: resumeFlagLocal);
                    // The context gives the user advice access to resumeFlagLocal through
                    // stateMachineResumeFlagStorage.
                    userAdvices.ImplementOnEntryAdvice(onEntryAdviseContext);
                }

                // Resume advice comes from the optional state machine interface. It lands after
                // the empty resume target, so both resume branches reach it.
                if (stateMachineWrappingAdvices.HasOnResumeAdvice)
                {
                    var onResumeAdviseContext = new MethodBodyWrappingAdviseContext(
                        adviseContext.Context,
                        instructionBlock: finalIfResumeStatementInstructionBlock,
                        instructionWriter: instructionWriter,
                        redirection: adviseContext.Redirection);
                    stateMachineWrappingAdvices.ImplementOnResumeAdvice(onResumeAdviseContext);
                }
            }
        }


        /// <summary>
        /// Adapter for iterator state machines. It guards advice with two bool locals, resumeFlag
        /// and exitFlag, defined once per adapter and shared by all three Implement methods. Exit,
        /// success and yield code runs only after an entry pass has set resumeFlag and before
        /// exitFlag is set.
        /// </summary>
        private class IteratorStateMachineAdvicesAdapter : BaseStateMachineAdvicesAdapter
        {
            /// <summary>
            /// The *Defined fields record whether the matching local has been created. They make
            /// the Define*Once helpers idempotent, so entry, exit and success code all load and
            /// store the same two locals.
            /// </summary>
            private bool exitFlagDefined;
            private ILocalStorage exitFlagLocal;
            private bool resumeFlagDefined;
            private ILocalStorage resumeFlagLocal;

            public IteratorStateMachineAdvicesAdapter(IMethodBodyWrappingAdvices userAdvices)
                : base(userAdvices)
            {
            }

            /// <summary>
            /// Exit wrapping is reported for entry, success and resume advice too.
            /// ImplementOnExitAdvice is the only code here that sets exitFlag to true, and the
            /// entry and success guards test that flag.
            /// </summary>
            public override bool HasOnExitAdvice
                => userAdvices.HasOnExitAdvice
                || userAdvices.HasOnEntryAdvice
                || userAdvices.HasOnSuccessAdvice
                || stateMachineWrappingAdvices.HasOnResumeAdvice;

            /// <summary>
            /// Success wrapping is also needed for yield advice alone, since the yield branch is
            /// emitted by ImplementOnSuccessAdvice.
            /// </summary>
            public override bool HasOnSuccessAdvice
                => userAdvices.HasOnSuccessAdvice
                || stateMachineWrappingAdvices.HasOnYieldAdvice;

            /// <summary>
            /// Entry wrapping is reported for any of these advices, because only
            /// ImplementOnEntryAdvice sets resumeFlag to true, and the exit and success guards
            /// require it.
            /// </summary>
            public override bool HasOnEntryAdvice
                => userAdvices.HasOnEntryAdvice
                || stateMachineWrappingAdvices.HasOnResumeAdvice
                || stateMachineWrappingAdvices.HasOnYieldAdvice
                || userAdvices.HasOnSuccessAdvice
                || userAdvices.HasOnExitAdvice;

            /// <summary>
            /// Forwards through a rebuilt context carrying only Context, block, writer, redirection
            /// and exception type. No flag guard is added around exception handling.
            /// </summary>
            public override void ImplementOnExceptionAdvice(
                                               MethodBodyWrappingAdviseContext adviseContext)
                => userAdvices.ImplementOnExceptionAdvice(
                        new MethodBodyWrappingAdviseContext(
                                                          adviseContext.Context,
                                                          instructionBlock: adviseContext.InstructionBlock,
                                                          instructionWriter: adviseContext.InstructionWriter,
                                                          redirection: adviseContext.Redirection,
                                                          exceptionType: adviseContext.ExceptionType));

            /// <summary>
            /// Same forwarding as the exception advice, with no extra guard code.
            /// </summary>
            public override void ImplementOnExceptionFilterAdvice(
                                               MethodBodyWrappingAdviseContext adviseContext)
                => userAdvices.ImplementOnExceptionFilterAdvice(
                        new MethodBodyWrappingAdviseContext(
                                                          adviseContext.Context,
                                                          instructionBlock: adviseContext.InstructionBlock,
                                                          instructionWriter: adviseContext.InstructionWriter,
                                                          redirection: adviseContext.Redirection,
                                                          exceptionType: adviseContext.ExceptionType));

            /// <summary>
            /// Emits a guard that lets exit code run once: exitFlag must be false, resumeFlag true,
            /// and the flow variable non-zero. It then sets exitFlag before the user's exit advice.
            /// Example: exitFlag false, resumeFlag true, flow 1 sets exitFlag and runs the advice;
            /// a later pass finds exitFlag true and skips it.
            /// </summary>
            public override void ImplementOnExitAdvice(
                                               MethodBodyWrappingAdviseContext adviseContext)
            {
                // The flags must exist before any code below loads them. Whichever Implement
                // method runs first creates them, and later calls reuse the same locals.
                DefineResumeFlagOnce(adviseContext.Context);
                DefineExitFlagOnce(adviseContext.Context);

                // Outer holds the guard, ifStmt holds the user advice block, and final is the skip
                // target. They are laid out in creation order.
                InstructionBlock
                    outerInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    ifStmtInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    advisesInstructionBlock = ifStmtInstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    finalInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After);

                InstructionSequence
                    outerInstructionSequence = outerInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After),
                    finalInstructionSequence = finalInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After);

                // if (!exitFlag && resumeFlag && state == 0)
                InstructionWriter instructionWriter = adviseContext.InstructionWriter;
                instructionWriter.AttachInstructionSequence(outerInstructionSequence);
                // Each failed condition branches to the empty final sequence, so the store and the
                // advice are skipped together.
                exitFlagLocal.EmitLoad(instructionWriter);
                instructionWriter.EmitBranchingInstruction(
                    OpCodeNumber.Brtrue,
                    finalInstructionSequence);
                resumeFlagLocal.EmitLoad(instructionWriter);
                instructionWriter.EmitBranchingInstruction(
                    OpCodeNumber.Brfalse,
                    finalInstructionSequence);
                instructionWriter.EmitInstructionLocalVariable(
                    OpCodeNumber.Ldloc,
                    adviseContext.Context.StateMachine.FlowVariable);
                instructionWriter.EmitInstructionInt32(OpCodeNumber.Ldc_I4, 0);
                instructionWriter.EmitBranchingInstruction(
                    OpCodeNumber.Beq,
                    finalInstructionSequence);

                // exitFlag = true;
                exitFlagLocal.EmitStore(instructionWriter,
                    writer => writer.EmitInstruction(OpCodeNumber.Ldc_I4_1));
                // The store sits inside the guard sequence, ahead of the advice block. The flag is
                // therefore already true while the user's exit code runs.
                instructionWriter.DetachInstructionSequence();

                // Without user exit advice (exit wrapping requested only for flag bookkeeping),
                // the guard and the exitFlag store are still emitted, with an empty advice block.
                if (userAdvices.HasOnExitAdvice)
                {
                    var onExitAdviseContext = new MethodBodyWrappingAdviseContext(
                        adviseContext.Context,
                        instructionBlock: advisesInstructionBlock,
                        instructionWriter: instructionWriter,
                        redirection: adviseContext.Redirection);
                    userAdvices.ImplementOnExitAdvice(onExitAdviseContext);
                }
            }

            /// <summary>
            /// Same success and yield split as the async adapter, but first skips everything if
            /// exitFlag is set or resumeFlag is not. Example: exitFlag false, resumeFlag true, flow
            /// 0 runs yield advice; flow 2 runs success advice; resumeFlag false runs neither.
            /// </summary>
            public override void ImplementOnSuccessAdvice(
                                               MethodBodyWrappingAdviseContext adviseContext)
            {
                DefineResumeFlagOnce(adviseContext.Context);
                DefineExitFlagOnce(adviseContext.Context);
                // Block layout matches the async success path: the success advice and jump-out
                // under ifStmtIf, then an empty landing and the yield advice under ifStmtFinal,
                // then final.
                InstructionBlock
                    outerInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    ifStmtIfInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    ifStmtAdvisesInstructionBlock = ifStmtIfInstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    ifStmtElseInstructionBlock = ifStmtIfInstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    ifStmtFinalInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    finalIfInstructionBlock = ifStmtFinalInstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    finalElseInstructionBlock = ifStmtFinalInstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    finalInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After);

                // ifStmtElseInstructionSequence lives in finalIfInstructionBlock and is the
                // zero-flow target leading into the yield block.
                InstructionSequence
                    outerInstructionSequence = outerInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After),
                    ifStmtElseInstructionSequence = finalIfInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After),
                    finalInstructionSequence = finalInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After);

                InstructionWriter instructionWriter = adviseContext.InstructionWriter;
                instructionWriter.AttachInstructionSequence(outerInstructionSequence);
                // The exitFlag and resumeFlag tests both go to final, skipping both the success
                // and yield branches.
                exitFlagLocal.EmitLoad(instructionWriter);
                instructionWriter.EmitBranchingInstruction(
                    OpCodeNumber.Brtrue,
                    finalInstructionSequence);
                resumeFlagLocal.EmitLoad(instructionWriter);
                instructionWriter.EmitBranchingInstruction(
                    OpCodeNumber.Brfalse,
                    finalInstructionSequence);
                instructionWriter.EmitInstructionLocalVariable(
                    OpCodeNumber.Ldloc,
                    adviseContext.Context.StateMachine.FlowVariable);
                instructionWriter.EmitInstructionInt32(OpCodeNumber.Ldc_I4, 0);
                // A flow variable of 0 takes the yield path.
                instructionWriter.EmitBranchingInstruction(
                    OpCodeNumber.Beq,
                    ifStmtElseInstructionSequence);
                instructionWriter.DetachInstructionSequence();

                // Placed in ifStmtElseInstructionBlock, after the success advice block, so the
                // non-zero path jumps over the yield advice.
                InstructionSequence ifStmtThenInstructionSequence = ifStmtElseInstructionBlock
                    .AddInstructionSequence(null, NodePosition.After);
                instructionWriter.AttachInstructionSequence(ifStmtThenInstructionSequence);
                instructionWriter.EmitBranchingInstruction(
                    OpCodeNumber.Br,
                    finalInstructionSequence);
                instructionWriter.DetachInstructionSequence();

                // With no user success advice, the non-zero path reaches the jump to final
                // directly.
                if (userAdvices.HasOnSuccessAdvice)
                {
                    var onSuccessAdviseContext = new MethodBodyWrappingAdviseContext(
                        adviseContext.Context,
                        instructionBlock: ifStmtAdvisesInstructionBlock,
                        instructionWriter: instructionWriter,
                        redirection: adviseContext.Redirection);
                    userAdvices.ImplementOnSuccessAdvice(onSuccessAdviseContext);
                }

                // Yield advice is reachable only through the zero-flow branch.
                if (stateMachineWrappingAdvices.HasOnYieldAdvice)
                {
                    var onYieldAdviseContext = new MethodBodyWrappingAdviseContext(
                        adviseContext.Context,
                        instructionBlock: finalElseInstructionBlock,
                        instructionWriter: instructionWriter,
                        redirection: adviseContext.Redirection);
                    stateMachineWrappingAdvices.ImplementOnYieldAdvice(onYieldAdviseContext);
                }
            }

            /// <summary>
            /// Like the async entry logic, but skipped entirely once exitFlag is set or while the
            /// state machine's disposing field is true. The user's entry advice also receives both
            /// flag locals. Example: exitFlag false, not disposing, resumeFlag false runs entry
            /// advice and sets resumeFlag. The next entry with resumeFlag true runs resume advice
            /// instead.
            /// </summary>
            public override void ImplementOnEntryAdvice(
                                               MethodBodyWrappingAdviseContext adviseContext)
            {
                DefineResumeFlagOnce(adviseContext.Context);
                DefineExitFlagOnce(adviseContext.Context);

                // Layout: the test, the entry branch (user advice block), the re-test, the flag
                // store, the resume branch (empty landing plus resume advice), and final.
                InstructionBlock
                    outerInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    ifStmtThenInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    ifStmtAdvisesInstructionBlock = ifStmtThenInstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    ifStmtElseInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    finalElseInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    finalIfInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    finalIfAdviseInstructionBlock = finalIfInstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    finalIfResumeStatementInstructionBlock = finalIfInstructionBlock
                        .AddChildBlock(null, NodePosition.After),
                    finalInstructionBlock = adviseContext
                        .InstructionBlock
                        .AddChildBlock(null, NodePosition.After);

                // resumeInstructionSequence, in finalIfAdviseInstructionBlock, is the empty
                // landing just before the resume advice block. Both resumeFlag tests branch to it.
                InstructionSequence
                    outerInstructionSquence = outerInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After),
                    ifStmtIfInstructionSequence = ifStmtElseInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After),
                    ifStmtThenInstructionSequence = finalElseInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After),
                    resumeInstructionSequence = finalIfAdviseInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After),
                    finalInstructionSequence = finalInstructionBlock
                        .AddInstructionSequence(null, NodePosition.After);

                InstructionWriter instructionWriter = adviseContext.InstructionWriter;

                // if (exitFlag) goto final;
                instructionWriter.AttachInstructionSequence(outerInstructionSquence);
                // Once exitFlag is set, neither entry nor resume code runs again until something
                // stores false into it.
                exitFlagLocal.EmitLoad(instructionWriter);
                instructionWriter.EmitBranchingInstruction(OpCodeNumber.Brtrue,
                    finalInstructionSequence);
                // The disposing check is emitted only when the state machine exposes such a field.
                IStateMachineInfo stateMachineInfo = adviseContext.Context.StateMachine.StateMachineInfo;

                // if (disposingFlag) goto final;
                if (stateMachineInfo.IsDisposingField != null)
                {
                    // Loads this (the state machine instance) to read its disposing field, so
                    // entry and resume advice are skipped while disposing.
                    instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                    instructionWriter.EmitInstructionField(OpCodeNumber.Ldfld,
                        stateMachineInfo.IsDisposingField);
                    instructionWriter.EmitBranchingInstruction(
                        OpCodeNumber.Brtrue,
                        finalInstructionSequence);
                }

                // if (resumeFlag) goto resumebranch;
                resumeFlagLocal.EmitLoad(instructionWriter);
                // A set resumeFlag bypasses the entry advice and goes to the resume advice.
                instructionWriter.EmitBranchingInstruction(
                    OpCodeNumber.Brtrue,
                    resumeInstructionSequence);
                instructionWriter.DetachInstructionSequence();

                // The re-test after the user's entry advice is emitted only when that advice
                // exists, since only it could change the flag. Otherwise this sequence stays empty
                // and control falls through to the store.
                if (userAdvices.HasOnEntryAdvice)
                {
                    instructionWriter.AttachInstructionSequence(ifStmtIfInstructionSequence);
                    resumeFlagLocal.EmitLoad(instructionWriter);
                    instructionWriter.EmitBranchingInstruction(
                        OpCodeNumber.Brtrue,
                        resumeInstructionSequence);
                    instructionWriter.DetachInstructionSequence();
                }

                // resumeFlag = true;
                instructionWriter.AttachInstructionSequence(ifStmtThenInstructionSequence);
                // Marking the flag here makes later entries take the resume branch. The jump to
                // final keeps this first pass from running resume advice.
                resumeFlagLocal.EmitStore(instructionWriter,
                    writer => writer.EmitInstruction(OpCodeNumber.Ldc_I4_1));
                instructionWriter.EmitBranchingInstruction(
                    OpCodeNumber.Br,
                    finalInstructionSequence);
                instructionWriter.DetachInstructionSequence();

                // Unlike the async path, the user's entry advice gets both exitFlagLocal and
                // resumeFlagLocal through the context.
                if (userAdvices.HasOnEntryAdvice)
                {
                    var onEntryAdviseContext = new MethodBodyWrappingAdviseContext(
                        adviseContext.Context,
                        instructionBlock: ifStmtAdvisesInstructionBlock,
                        instructionWriter: instructionWriter,
                        redirection: adviseContext.Redirection,
                        stateMachineResumeFlagStorage: resumeFlagLocal,
                        stateMachineExitFlagStorage: exitFlagLocal);
                    userAdvices.ImplementOnEntryAdvice(onEntryAdviseContext);
                }

                // Resume advice lands after the empty resume target and runs on every entry that
                // finds resumeFlag set.
                if (stateMachineWrappingAdvices.HasOnResumeAdvice)
                {
                    var onResumeAdviseContext = new MethodBodyWrappingAdviseContext(
                        adviseContext.Context,
                        instructionBlock: finalIfResumeStatementInstructionBlock,
                        instructionWriter: instructionWriter,
                        redirection: adviseContext.Redirection);
                    stateMachineWrappingAdvices.ImplementOnResumeAdvice(onResumeAdviseContext);
                }
            }

            /// <summary>
            /// Creates the exitFlag bool local on first use only, passing no block, unlike the
            /// async resumeFlag. It registers a reset handler for it.
            /// </summary>
            private void DefineExitFlagOnce(MethodBodyTransformationContext context)
            {
                if (!exitFlagDefined)
                {
                    ITypeSignature boolType = context.TargetElement.Module.Cache.GetType(typeof(bool));
                    exitFlagLocal =
                    context.MethodMapping.DefineLocalStorage(boolType, null, "exitFlag", true);
                    // The handler gets the local as its state argument and casts it back, then
                    // emits a store of 0 into it. If the context has no state machine or no state
                    // machine info, nothing is registered, but the local is still defined and
                    // marked.
                    context.StateMachine?.StateMachineInfo?.AddStateResetHandler(
                        (instructionWriter, a) => ((ILocalStorage)a).EmitStore(instructionWriter, writer => writer.EmitInstruction(OpCodeNumber.Ldc_I4_0)), exitFlagLocal);
                    // Set after definition so later calls from any Implement method return at once
                    // and reuse exitFlagLocal.
                    exitFlagDefined = true;
                }
            }

            /// <summary>
            /// Creates the resumeFlag bool local on first use only, with the same kind of reset
            /// handler as exitFlag.
            /// </summary>
            private void DefineResumeFlagOnce(MethodBodyTransformationContext context)
            {
                if (!resumeFlagDefined)
                {
                    ITypeSignature boolType =
                        context.TargetElement.Module.Cache.GetType(typeof(bool));
                    resumeFlagLocal =
                        context.MethodMapping.DefineLocalStorage(boolType, null, "resumeFlag", true);
                    // Registers the same store-0 handler for resumeFlag, skipped when the state
                    // machine or its info is null.
                    context.StateMachine?.StateMachineInfo?.AddStateResetHandler(
                        (instructionWriter, a) => ((ILocalStorage)a).EmitStore(instructionWriter, writer => writer.EmitInstruction(OpCodeNumber.Ldc_I4_0)), resumeFlagLocal);
                    resumeFlagDefined = true;
                }
            }
        }


        /// <summary>
        /// Shared base for both adapters. It keeps the wrapped user advices and the optional state
        /// machine advices, and forwards the exception type lists unchanged.
        /// </summary>
        private abstract class BaseStateMachineAdvicesAdapter : IMethodBodyWrappingAdvices
        {
            protected readonly IMethodBodyWrappingAdvices userAdvices;
            protected readonly IStateMachineWrappingAdvices stateMachineWrappingAdvices;

            public abstract bool HasOnExitAdvice { get; }

            public abstract bool HasOnSuccessAdvice { get; }

            public abstract bool HasOnEntryAdvice { get; }

            public abstract void ImplementOnExceptionAdvice(
                                               MethodBodyWrappingAdviseContext adviseContext);

            public abstract void ImplementOnExceptionFilterAdvice(
                                               MethodBodyWrappingAdviseContext adviseContext);

            public abstract void ImplementOnExitAdvice(
                                               MethodBodyWrappingAdviseContext adviseContext);

            public abstract void ImplementOnSuccessAdvice(
                                               MethodBodyWrappingAdviseContext adviseContext);

            public abstract void ImplementOnEntryAdvice(
                                               MethodBodyWrappingAdviseContext adviseContext);

            protected BaseStateMachineAdvicesAdapter(IMethodBodyWrappingAdvices userAdvices)
            {
                this.userAdvices = userAdvices;
                // Falls back to a shared instance when the user advices do not implement
                // IStateMachineWrappingAdvices, so subclasses query HasOnYieldAdvice and
                // HasOnResumeAdvice without null checks.
                this.stateMachineWrappingAdvices = userAdvices as IStateMachineWrappingAdvices
                                                  ?? NoOpMethodBodyWrappingAdvices.Instance;
            }

            /// <summary>
            /// The exception and filter type lists pass straight through, since the adapters add no
            /// exception handling of their own.
            /// </summary>
            public ITypeSignature[] ExceptionAdviceTypes
                => userAdvices.ExceptionAdviceTypes;

            public ITypeSignature[] ExceptionFilterAdviceTypes
                => userAdvices.ExceptionFilterAdviceTypes;
        }
    }
}
