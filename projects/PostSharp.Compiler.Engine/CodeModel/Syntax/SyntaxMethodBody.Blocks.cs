/*
 * Builds the syntax block tree by walking the instruction block tree depth-first. Each block is
 * registered by its token in syntaxInstructionBlocks before its children are built. A protected
 * block's handlers are built only after that block, and they look it up through that table. Each
 * filter and handler block gets a stack variable for the caught exception. The first sequence of
 * each such block is given a stack state and queued in waitingForProcessingInstructionSequences.
 */
using System.Reflection;
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed partial class SyntaxMethodBody
    {
        /// <summary>
        /// Creates the syntax blocks and sequences of the instruction blocks and sequences. The handler and filter blocks
        /// of an exception handler, siblings of the protected block in the instruction tree, hang from the
        /// <see cref="SyntaxExceptionHandler"/> of the protected block; the first sequence of each is an entry of the
        /// flow, with the caught exception on the stack of a catch or filter.
        /// </summary>
        private void BuildBlocks()
        {
            // The root block's parent is the method body itself, and it belongs to no exception
            // handler.
            this.BuildBlock( this.methodBody.RootInstructionBlock, this, null );
        }

        private SyntaxInstructionBlock BuildBlock( InstructionBlock block, IMethodBodyElement parent, SyntaxExceptionHandler parentExceptionHandler )
        {
            SyntaxInstructionBlock syntaxBlock = new SyntaxInstructionBlock( this, parent, block, parentExceptionHandler );
            // Registering the block before building its children lets BuildExceptionHandler find a
            // protected block by its token once that block has been built.
            this.syntaxInstructionBlocks[block.Token] = syntaxBlock;

            for ( InstructionBlock child = block.FirstChildBlock; child != null; child = child.NextSiblingBlock )
            {
                if ( child.IsExceptionHandler )
                {
                    // Built with the protected block that precedes it.
                    continue;
                }

                syntaxBlock.AppendChildInstructionBlock( this.BuildBlock( child, syntaxBlock, null ) );

                for ( ExceptionHandler handler = child.FirstExceptionHandler; handler != null; handler = handler.NextSiblingExceptionHandler )
                {
                    this.BuildExceptionHandler( handler, syntaxBlock );
                }
            }

            // Sequences are attached after all child blocks. GetSyntaxSequence is the same lookup
            // EnterHandlerBlock uses, so the entry sequence it marks later is the one initialized
            // here.
            for ( InstructionSequence sequence = block.FirstInstructionSequence; sequence != null; sequence = sequence.NextSiblingSequence )
            {
                SyntaxInstructionSequence syntaxSequence = this.GetSyntaxSequence( sequence );
                syntaxSequence.Initialize( syntaxBlock, sequence );
                syntaxBlock.AppendInstructionSequence( syntaxSequence );
            }

            return syntaxBlock;
        }

        private void BuildExceptionHandler( ExceptionHandler handler, SyntaxInstructionBlock parent )
        {
            // Both stay null for any option other than Clause or Filter, such as a finally or
            // fault. That handler then gets no exception type, and its entry sequence keeps its
            // input stack.
            StackVariable variable = null;
            StackVariable filterVariable = null;
            ITypeSignature objectType = this.module.Cache.GetIntrinsic( IntrinsicType.Object );

            switch ( handler.Options )
            {
                case ExceptionHandlingClauseOptions.Clause:
                    variable = this.CreateVariable( handler.CatchType );
                    break;

                // A filter and its handler each receive the exception as object, so each gets its
                // own object-typed variable.
                case ExceptionHandlingClauseOptions.Filter:
                    variable = this.CreateVariable( objectType );
                    filterVariable = this.CreateVariable( objectType );
                    break;
            }

            SyntaxInstructionBlock tryBlock = this.syntaxInstructionBlocks[handler.TryBlock.Token];
            SyntaxExceptionHandler syntaxHandler = new SyntaxExceptionHandler( tryBlock, handler.HandlerBlock.ExceptionHandlerKind,
                                                                               variable?.VariableType, variable, filterVariable );
            tryBlock.AppendExceptionHandler( syntaxHandler );

            // The filter block is built and entered before the handler block.
            if ( handler.FilterBlock != null )
            {
                syntaxHandler.FilterBlock = this.BuildBlock( handler.FilterBlock, parent, syntaxHandler );
                this.EnterHandlerBlock( handler.FilterBlock, filterVariable );
            }

            syntaxHandler.HandlerBlock = this.BuildBlock( handler.HandlerBlock, parent, syntaxHandler );
            this.EnterHandlerBlock( handler.HandlerBlock, variable );
        }

        private void EnterHandlerBlock( InstructionBlock block, StackVariable exceptionVariable )
        {
            InstructionSequence firstSequence = block.FindFirstInstructionSequence();

            // An empty block has no sequence to enter, so nothing is queued for it.
            if ( firstSequence == null )
            {
                return;
            }

            if ( exceptionVariable != null )
            {
                this.GetSyntaxSequence( firstSequence ).InputStack = new[] { exceptionVariable };
            }

            // The stack state is set before the sequence is queued, so it is ready when the queue
            // is processed.
            this.SetStackState( firstSequence );
            this.waitingForProcessingInstructionSequences.Enqueue( firstSequence );
        }
    }
}
