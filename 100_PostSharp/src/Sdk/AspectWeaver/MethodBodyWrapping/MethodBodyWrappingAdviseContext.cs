/*
 * Wraps an existing method body in advice code. MethodBodyWrappingStrategy.InjectAdvices builds a
 * tree of instruction blocks around the original instructions: a new overall block holds an
 * exception-handling block and a try block, and the try block starts with a nested block that
 * holds the original sequence. Each advice is given a MethodBodyWrappingAdviseContext carrying its
 * own block, a shared InstructionWriter and one redirection object. The redirection points at the
 * exception-handling block and the original sequence, and it is registered with the transformation
 * context only after all advices are written. MethodBodyWrappingOptions carries a state-machine
 * flag alongside an obsolete kind property.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.AspectWeaver.MethodBodyWrapping
{
    public sealed class MethodBodyWrappingOptions
    {       
        public bool IsStateMachineAwareTransformation { get; set; }
        [System.Obsolete("Use IsStateMachineAwareTransformation property instead.")]
        public StateMachineTransformationKind StateMachineTransformationKind { get; set; }
    }

    /// <summary>
    /// Every property has a private setter and is set only by the internal constructor, so a
    /// context cannot change after creation. The exception type and the two flag storages default
    /// to null; in this file only exception and filter advices pass a type, and neither storage is
    /// ever passed.
    /// </summary>
    public sealed class MethodBodyWrappingAdviseContext
    {
        internal MethodBodyWrappingAdviseContext(
            MethodBodyTransformationContext context,
            InstructionBlock instructionBlock,
            InstructionWriter instructionWriter,
            MethodBodyTransformationRedirection redirection,
            ITypeSignature exceptionType = null,
            ILocalStorage stateMachineResumeFlagStorage = null,
            ILocalStorage stateMachineExitFlagStorage = null)
        {
            this.Context = context;
            this.InstructionBlock = instructionBlock;
            this.InstructionWriter = instructionWriter;
            this.Redirection = redirection;
            this.ExceptionType = exceptionType;
            this.StateMachineResumeFlagStorage = stateMachineResumeFlagStorage;
            this.StateMachineExitFlagStorage = stateMachineExitFlagStorage;
        }

        public MethodBodyTransformationContext Context { get; private set; }

        public InstructionBlock InstructionBlock { get; private set; }

        public InstructionWriter InstructionWriter { get; private set; }

        public MethodBodyTransformationRedirection Redirection { get; private set; }

        public ITypeSignature ExceptionType { get; private set; }

        public ILocalStorage StateMachineResumeFlagStorage { get; private set; }

        public ILocalStorage StateMachineExitFlagStorage { get; private set; }
    }

    internal class MethodBodyWrappingStrategy : IMethodBodyWrappingStrategy
    {

        /// <summary>
        /// The transformation context whose InstructionBlock receives the new block tree and whose
        /// LeaveBranchTarget ends the try block.
        /// </summary>
        private readonly MethodBodyTransformationContext context;        
        private readonly IMethodBodyWrappingAdvices advices;
        

        public MethodBodyWrappingStrategy(
            MethodBodyTransformationContext context,            
            IMethodBodyWrappingAdvices advices)
        {
            this.context = context;
            this.advices = advices;
        }

        public void InjectAdvices()
        {
            // InitLocalVariables sets the IL localsinit flag, so any locals added by the advices
            // start zeroed.
            this.context.InstructionBlock.MethodBody.MaxStack = -1;
            this.context.InstructionBlock.MethodBody.InitLocalVariables = true;

            InstructionBlock overallBlock =
                this.context.InstructionBlock.AddChildBlock(null, NodePosition.After, null);

            InstructionBlock exceptionHandlingBlock =
                overallBlock.AddChildBlock(null, NodePosition.After, null);

            // This block is added after the exception-handling block, so within overallBlock the
            // order is exception-handling block, then try block.
            InstructionBlock tryBlock =
                overallBlock.AddChildBlock(null, NodePosition.After, null);

            // Added Before, so the block holding the original instructions is always the first
            // child of the try block; success and branch blocks are appended after it.
            InstructionBlock instructionBlock =
                tryBlock.AddChildBlock(null, NodePosition.Before, null);

            InstructionSequence originalInstructionSequence =
                instructionBlock.AddInstructionSequence(null, NodePosition.After, null);

            MethodBodyTransformationRedirection redirection = new MethodBodyTransformationRedirection(
                exceptionHandlingBlock,
                originalInstructionSequence);

            // A null or empty array counts as no advice; both flags decide whether handlers are
            // added and which branch opcode is emitted.
            bool hasExceptionAdvice = this.advices.ExceptionAdviceTypes != null &&
                                      this.advices.ExceptionAdviceTypes.Length > 0;
            bool hasExceptionFilterAdvice = this.advices.ExceptionFilterAdviceTypes != null &&
                                            this.advices.ExceptionFilterAdviceTypes.Length > 0;

            // One writer is used for the branch sequence and every advice below; the using returns
            // it when all advices are written.
            using (InstructionWriter writer = InstructionWriter.GetInstance())
            {
                if (this.advices.HasOnEntryAdvice)
                {
                    // Create a block in the "before" sequence.
                    InstructionBlock onEntryBlock =
                        this.context.InstructionBlock.AddChildBlock(null, NodePosition.Before, overallBlock);
                    // The entry block is inserted just before overallBlock, so entry code runs
                    // before the protected region.
                    this.advices.ImplementOnEntryAdvice(
                        new MethodBodyWrappingAdviseContext(this.context, onEntryBlock, writer, redirection));
                }

                if (this.advices.HasOnSuccessAdvice)
                {
                    // Create an "success" block.
                    InstructionBlock successBlock =
                        tryBlock.AddChildBlock(null, NodePosition.After, null);
                    this.advices.ImplementOnSuccessAdvice(
                        new MethodBodyWrappingAdviseContext(this.context, successBlock, writer, redirection));
                }

                // The branch block is created after any success block, so success code runs before
                // the jump out of the try block.
                InstructionBlock branchBlock =
                    tryBlock.AddChildBlock(null, NodePosition.After, null);
                InstructionSequence branchSequence = branchBlock.AddInstructionSequence(
                    null,
                    NodePosition.After,
                    null);

                writer.AttachInstructionSequence(branchSequence);
                writer.EmitSymbolSequencePoint(Reflection.SymbolSequencePoint.Hidden);
                // IL does not allow a plain br out of a protected region, so leave is used
                // whenever handlers will wrap this code or the block is already protected;
                // otherwise br suffices.
                writer.EmitBranchingInstruction(
                    hasExceptionAdvice || hasExceptionFilterAdvice || this.advices.HasOnExitAdvice ||
                    branchBlock.IsProtected
                    ? OpCodeNumber.Leave
                    : OpCodeNumber.Br, this.context.LeaveBranchTarget);
                writer.DetachInstructionSequence();

                if (hasExceptionAdvice || hasExceptionFilterAdvice || this.advices.HasOnExitAdvice)
                {
                    WeavingHelper helper = new WeavingHelper(this.context.TargetElement.Module);

                    // The dispatch and exception block arrays come back indexed in step with the
                    // filter and exception type arrays, which the loops below rely on.
                    helper.AddExceptionHandlers(writer,
                        overallBlock,
                        this.context.LeaveBranchTarget,
                        this.advices.ExceptionFilterAdviceTypes,
                        this.advices.ExceptionAdviceTypes,
                        this.advices.HasOnExitAdvice,
                        out _,
                        out InstructionBlock[] onExceptionDispatchBlocks, out InstructionBlock[] onExceptionBlocks,
                        out InstructionBlock onExitBlock);
              
                    // Each filter advice gets the dispatch block at the same index and its own
                    // exception type.
                    if (hasExceptionFilterAdvice)
                    {
                        for (int i = 0; i < this.advices.ExceptionFilterAdviceTypes.Length; i++)
                        {
                            this.advices.ImplementOnExceptionFilterAdvice(
                                new MethodBodyWrappingAdviseContext(
                                    this.context,
                                    onExceptionDispatchBlocks[i],
                                    writer,
                                    redirection,
                                    this.advices.ExceptionFilterAdviceTypes[i]));
                        }
                    }

                    if (hasExceptionAdvice)
                    {
                        for (int i = 0; i < this.advices.ExceptionAdviceTypes.Length; i++)
                        {
                            this.advices.ImplementOnExceptionAdvice(
                                new MethodBodyWrappingAdviseContext(
                                    this.context,
                                    onExceptionBlocks[i],
                                    writer,
                                    redirection,
                                    this.advices.ExceptionAdviceTypes[i]));
                        }
                    }

                    // The exit advice writes into the single exit block returned by
                    // AddExceptionHandlers.
                    if (this.advices.HasOnExitAdvice)
                    {
                        this.advices.ImplementOnExitAdvice(
                            new MethodBodyWrappingAdviseContext(this.context, onExitBlock, writer, redirection));
                    }
                }
            }            

            // Registered last, after every advice has written its code against the redirection.
            this.context.AddRedirection(redirection);
        }
    }
}
