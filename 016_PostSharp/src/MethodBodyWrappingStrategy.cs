/*
 * Wraps a method body with advice code. It adds a child block, methodBody, and then adds the entry
 * code before it and a tail after it. The tail holds a hidden block, optional success code and a
 * mandatory jump to the context's LeaveBranchTarget. When exception or exit advice is requested,
 * WeavingHelper adds handlers around methodBody. The advices object reports which advice kinds
 * exist and writes each block through one shared InstructionWriter. Every advice context gets the
 * same onHidden redirection, which is registered with the transformation context only after all
 * blocks are written.
 */
using System;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.MethodBodyWrapping;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;

internal class MethodBodyWrappingStrategy : IMethodBodyWrappingStrategy
{
    private readonly MethodBodyTransformationContext context;
    private readonly IMethodBodyWrappingAdvices advices;

    public MethodBodyWrappingStrategy(MethodBodyTransformationContext context, IMethodBodyWrappingAdvices advices)
    {
        this.context = context;
        this.advices = advices;
    }



    public void InjectAdvices()
    {
        this.context.InstructionBlock.MethodBody.MaxStack = -1;
        // Sets the localsinit flag, so locals added by advices start zeroed.
        this.context.InstructionBlock.MethodBody.InitLocalVariables = true;


        InstructionBlock methodBody = this.context.InstructionBlock.AddChildBlock(null, NodePosition.After);

        InstructionBlock exitCodeBlock = methodBody.AddChildBlock(null, NodePosition.After);
        // Both blocks are appended, so preludeBlock follows exitCodeBlock. Inside preludeBlock,
        // the blocks added below end up in the order hidden, success, exit redirection, because
        // the first is inserted Before and the rest After.
        InstructionBlock preludeBlock = methodBody.AddChildBlock(null, NodePosition.After);

        // On hidden block is used to inject instruction that should be hidden from all debuggers.
        // This block has no sequence point.
        InstructionBlock onHiddenBlock = preludeBlock.AddChildBlock(null, NodePosition.Before);
        InstructionSequence onHiddenSequence = onHiddenBlock.AddInstructionSequence(null, NodePosition.After);

        // Pairs exitCodeBlock with the sequence that has no sequence point. Each advice context
        // receives this same object, which is added to the context only at the end of
        // InjectAdvices.
        MethodBodyTransformationRedirection onHiddenRedirection = new MethodBodyTransformationRedirection(exitCodeBlock, onHiddenSequence);

        bool hasExceptionAdvice = this.advices.ExceptionAdviceTypes != null && this.advices.ExceptionAdviceTypes.Length > 0;

        using (InstructionWriter instructionWriter = new InstructionWriter())
        {
            // Entry code goes in a block placed before methodBody in the enclosing block rather
            // than inside methodBody.
            if (this.advices.HasOnEntryAdvice)
            {
                // Prelude block.

                InstructionBlock onEntryBlock = this.context.InstructionBlock.AddChildBlock(null, NodePosition.Before, methodBody);
                this.advices.ImplementOnEntryAdvice(
                  new MethodBodyWrappingAdviseContext( 
                     this.context, 
                     onEntryBlock, 
                     instructionWriter, 
                     onHiddenRedirection ) );
            }

            if (this.advices.HasOnSuccessAdvice)
            {
                // On success block.

                InstructionBlock onSuccessBlock = preludeBlock.AddChildBlock(null, NodePosition.After);
                this.advices.ImplementOnSuccessAdvice(
                  new MethodBodyWrappingAdviseContext(this.context, onSuccessBlock, instructionWriter, onHiddenRedirection));
            }

            // On exit block - a mandatory block that redirects LEAVE to RET or END_FINALLY.
            InstructionBlock onExitRedirectionBlock = preludeBlock.AddChildBlock(null, NodePosition.After);
            InstructionSequence onExitRedirectionSequence = onExitRedirectionBlock.AddInstructionSequence(null, NodePosition.After);

            instructionWriter.AttachInstructionSequence(onExitRedirectionSequence);
            // A hidden sequence point keeps debuggers from stopping on the jump that follows.
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

            // IL forbids br out of a protected region, so leave is used when this block is already
            // protected or when handlers are about to wrap methodBody. For example, with only
            // OnEntry and OnSuccess advice and no enclosing protection, a plain br is emitted.
            instructionWriter.EmitBranchingInstruction(hasExceptionAdvice || this.advices.HasOnExitAdvice || onExitRedirectionBlock.IsProtected ? OpCodeNumber.Leave : OpCodeNumber.Br,
              this.context.LeaveBranchTarget);
            instructionWriter.DetachInstructionSequence();


            // Handlers are created only when needed. catchBlock is not used here. finallyBlock
            // matters only when exit advice exists.
            if (hasExceptionAdvice || this.advices.HasOnExitAdvice)
            {
                InstructionBlock catchBlock;
                InstructionBlock[] exceptionHandlerBlocks;
                InstructionBlock finallyBlock;

                WeavingHelper weavingHelper = new WeavingHelper(this.context.TargetElement.Module);
                weavingHelper.AddExceptionHandlers(
                  instructionWriter,
                  methodBody,
                  this.context.LeaveBranchTarget,
                  this.advices.ExceptionAdviceTypes,
                  this.advices.HasOnExitAdvice,
                  out catchBlock,
                  out exceptionHandlerBlocks,
                  out finallyBlock);

                if (hasExceptionAdvice)
                {
                    // Exception handling blocks.
                    for (int i = 0; i < this.advices.ExceptionAdviceTypes.Length; i++)
                    {
                        // exceptionHandlerBlocks is read in step with ExceptionAdviceTypes, so the
                        // handler at index i receives the advice for exception type i.
                        this.advices.ImplementOnExceptionAdvice(
                          new MethodBodyWrappingAdviseContext(this.context, exceptionHandlerBlocks[i], instructionWriter,
                            onHiddenRedirection,
                            this.advices.ExceptionAdviceTypes[i]));
                    }
                }

                // On exit block.
                if (this.advices.HasOnExitAdvice)
                {
                    this.advices.ImplementOnExitAdvice(
                      new MethodBodyWrappingAdviseContext(this.context, finallyBlock, instructionWriter, onHiddenRedirection));
                }
            }
        }

        // Registered last, after every advice has had the chance to write code through it.
        this.context.AddRedirection(onHiddenRedirection);
    }
}
