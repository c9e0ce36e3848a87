/*
 * Wraps a target method body in a block tree for entry, success, exception-filter, exception and
 * exit advices, and has the IMethodBodyWrappingAdvices implementation write the code of each
 * block. InjectAdvices first builds the wrapping, try and success blocks. It then lets each
 * present advice fill its own child block, and emits the jump out of the continue block. When
 * exception or exit advices exist, it adds protected regions through WeavingHelper. Last, it
 * registers a redirection that sends control leaving the try block to the success sequence.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.MethodBodyWrapping;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;

internal class MethodBodyWrapper : IMethodBodyWrappingStrategy
{
    private readonly MethodBodyTransformationContext context;
    private readonly IMethodBodyWrappingAdvices advices;

    public MethodBodyWrapper(MethodBodyTransformationContext context, IMethodBodyWrappingAdvices advices)
    {
        this.context = context;
        this.advices = advices;
    }

    public void InjectAdvices()
    {
        this.context.InstructionBlock.MethodBody.MaxStack = -1;
        // Locals are zero-initialized, so variables added by advices start with default values.
        this.context.InstructionBlock.MethodBody.InitLocalVariables = true;

        // The wrapping block is appended after the existing content; the try block and success
        // block are its children, in that order.
        InstructionBlock methodWrappingBlock = this.context.InstructionBlock.AddChildBlock(null, NodePosition.After);
        InstructionBlock tryBlock = methodWrappingBlock.AddChildBlock(null, NodePosition.After);
        InstructionBlock onSuccessBlock = methodWrappingBlock.AddChildBlock(null, NodePosition.After);
        // Placed at the front of the success block, so this block's sequence runs before any
        // OnSuccess advice code.
        InstructionBlock onExitBlock = onSuccessBlock.AddChildBlock(null, NodePosition.Before);
        InstructionSequence finallySuccessSequence = onExitBlock.AddInstructionSequence(null, NodePosition.After);

        // The same redirection object goes into every advice context and is registered only at the
        // end, after all blocks exist.
        MethodBodyTransformationRedirection toSuccessRedirection = new MethodBodyTransformationRedirection(tryBlock, finallySuccessSequence);

        // A null array and an empty array both count as having no advices of that kind.
        bool hasExceptionAdvices = (this.advices.ExceptionAdviceTypes != null && this.advices.ExceptionAdviceTypes.Length > 0);
        bool hasExceptionFilterAdvices = (this.advices.ExceptionFilterAdviceTypes != null && this.advices.ExceptionFilterAdviceTypes.Length > 0);

        using (InstructionWriter writer = InstructionWriter.GetInstance())
        {
           // On entry
            if (this.advices.HasOnEntryAdvice)
            {
                // Inserted before the wrapping block, so entry code runs outside any protected
                // region added later.
                InstructionBlock onEntryBlock = this.context.InstructionBlock.AddChildBlock(null, NodePosition.Before, methodWrappingBlock);
                this.advices.ImplementOnEntryAdvice(new MethodBodyWrappingAdviseContext(this.context, onEntryBlock, writer, toSuccessRedirection, null, null, null));
            }

            // On Success
            if (this.advices.HasOnSuccessAdvice)
            {
                InstructionBlock onSuccessAdviceBlock = onSuccessBlock.AddChildBlock(null, NodePosition.After);
                this.advices.ImplementOnSuccessAdvice(new MethodBodyWrappingAdviseContext(this.context, onSuccessAdviceBlock, writer, toSuccessRedirection, null, null, null));
            }

            // Added after the OnSuccess advice block, so the branch out of the method runs after
            // success code.
            InstructionBlock continueBlock = onSuccessBlock.AddChildBlock(null, NodePosition.After);
            InstructionSequence continueSequence = continueBlock.AddInstructionSequence(null, NodePosition.After);

            writer.AttachInstructionSequence(continueSequence);
            writer.EmitSymbolSequencePoint(PostSharp.Reflection.SymbolSequencePoint.Hidden);
            // A leave is required to exit a protected region. With only entry or success advices
            // and an unprotected continue block, a plain br is emitted instead.
            writer.EmitBranchingInstruction(
                hasExceptionAdvices || hasExceptionFilterAdvices || this.advices.HasOnExitAdvice || continueBlock.IsProtected
                    ? OpCodeNumber.Leave : OpCodeNumber.Br, this.context.LeaveBranchTarget);
            writer.DetachInstructionSequence();

            if (hasExceptionAdvices || hasExceptionFilterAdvices || this.advices.HasOnExitAdvice)
            {
                WeavingHelper helper = new WeavingHelper(this.context.TargetElement.Module);
                // Wraps the wrapping block in handlers and returns one block per filter type, one
                // per exception type, and a finally block for OnExit.
                helper.AddExceptionHandlers(
                    writer,
                    methodWrappingBlock,
                    this.context.LeaveBranchTarget,
                    this.advices.ExceptionFilterAdviceTypes, 
                    this.advices.ExceptionAdviceTypes,
                    this.advices.HasOnExitAdvice,
                    out InstructionBlock leaveFilterHandlerBlock,
                    out InstructionBlock[] exceptionFilterBlocks,
                    out InstructionBlock[] exceptionBlocks,
                    out InstructionBlock finallyBlock);

                // Implement exception filter advices.
                if (hasExceptionFilterAdvices)
                {
                    // Index i pairs each filter advice type with the block at the same position in
                    // exceptionFilterBlocks.
                    for (int i = 0; i < this.advices.ExceptionFilterAdviceTypes.Length; i++)
                    {
                        this.advices.ImplementOnExceptionFilterAdvice(new MethodBodyWrappingAdviseContext(this.context, exceptionFilterBlocks[i], writer, toSuccessRedirection, this.advices.ExceptionFilterAdviceTypes[i], null, null));
                    }
                }

                // Implement exception advices.
                if (hasExceptionAdvices)
                {
                    // Index i pairs each exception advice type with the block at the same position
                    // in exceptionBlocks.
                    for (int i = 0; i < this.advices.ExceptionAdviceTypes.Length; i++)
                    {
                        this.advices.ImplementOnExceptionAdvice(new MethodBodyWrappingAdviseContext(this.context, exceptionBlocks[i], writer, toSuccessRedirection, this.advices.ExceptionAdviceTypes[i], null, null));
                    }
                }

                // Implement the OnExit advice.
                if (this.advices.HasOnExitAdvice)
                {
                    // The OnExit advice is written into the finally block, so it runs on both
                    // normal and exceptional exits.
                    this.advices.ImplementOnExitAdvice(new MethodBodyWrappingAdviseContext(this.context, finallyBlock, writer, toSuccessRedirection, null, null, null));
                }
            }
        }

        // Registered after all advice code is written, so redirection covers the finished block
        // tree.
        context.AddRedirection(toSuccessRedirection);
    }
}
