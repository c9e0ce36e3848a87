/*
 * Builds the skeleton of the syntax tree from the body's nested instruction blocks. The visitor is
 * driven through paired Enter and Leave callbacks for blocks, sequences and exception handlers.
 * Each Enter of a block or handler pushes it on parentStack and each Leave pops it, so new
 * elements attach to the innermost open block or handler. Blocks are registered by token in the
 * body's array, and sequences are bound to the objects GetSyntaxSequence hands out. Handler and
 * filter entries get their exception temporaries as input stack, a null predecessor and a place in
 * the worklist.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using PostSharp.Reflection.Syntax;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed partial class SyntaxMethodBody
    {
        private sealed class BlockBuildingVisitor : IMethodBodyVisitor
        {
            /// <summary>
            /// The body whose block array, sequences and worklist this walk fills.
            /// </summary>
            private readonly SyntaxMethodBody methodBody;


            /// <summary>
            /// The innermost open block or handler is on top; both kinds are pushed, hence the
            /// ISyntaxElement type.
            /// </summary>
            private readonly Stack<ISyntaxElement> parentStack = new Stack<ISyntaxElement>();


            public BlockBuildingVisitor( SyntaxMethodBody methodBody )
            {
                this.methodBody = methodBody;
            }


            /// <summary>
            /// Null while no block is open, which is the case for the root block.
            /// </summary>
            private ISyntaxElement CurrentParent
            {
                get
                {
                    if ( this.parentStack.Count > 0 )
                        return this.parentStack.Peek();
                    else
                        return null;
                }
            }


            /// <summary>
            /// Creates the block with the current parent and registers it under its token for
            /// RootBlock and EnterExceptionHandler to find. It then attaches the block according to
            /// its kind and opens it as the new parent.
            /// </summary>
            public void EnterInstructionBlock( InstructionBlock block,
                                               InstructionBlockExceptionHandlingKind exceptionHandlingKind )
            {
                ISyntaxElement currentParent = this.CurrentParent;

                // Create and register the instruction block.
                SyntaxInstructionBlock instructionBlock = new SyntaxInstructionBlock( this.methodBody, currentParent, block );
                this.methodBody.syntaxInstructionBlocks[block.Token] = instructionBlock;

                // Connect the current instruction block to its parent.
                switch ( exceptionHandlingKind )
                {
                    // An ordinary block becomes a child of the enclosing block; the root block has
                    // no parent and is attached to nothing.
                    case InstructionBlockExceptionHandlingKind.Default:

                        ( (SyntaxInstructionBlock) currentParent )?.AppendChildInstructionBlock( instructionBlock );
                        break;

                    // A handler or filter block is attached to the handler currently open, so the
                    // parent must be the SyntaxExceptionHandler pushed by EnterExceptionHandler.
                    case InstructionBlockExceptionHandlingKind.ExceptionHandler:
                        ( (SyntaxExceptionHandler) currentParent ).HandlerBlock = instructionBlock;
                        break;

                    case InstructionBlockExceptionHandlingKind.ExceptionFilter:
                        ( (SyntaxExceptionHandler) currentParent ).FilterBlock = instructionBlock;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException( "exceptionHandlingKind" );
                }


                // Make the current block the new parent for children blocks.
                this.parentStack.Push( instructionBlock );

                // Register first instructions in exception handlers.
                if ( exceptionHandlingKind != InstructionBlockExceptionHandlingKind.Default )
                {
                    // Handler and filter blocks are entered on an exception, not by a branch, so
                    // their first sequence is queued as an extra starting point of the
                    // translation; a block with no sequence is skipped.
                    InstructionSequence firstInstructionSequence = block.FindFirstInstructionSequence();

                    if ( firstInstructionSequence != null )
                    {
                        this.methodBody.waitingForProcessingInstructionSequences.Enqueue( firstInstructionSequence );
                    }
                }
            }


            /// <summary>
            /// Pops the element the matching Enter pushed.
            /// </summary>
            public void LeaveInstructionBlock( InstructionBlock block,
                                               InstructionBlockExceptionHandlingKind exceptionHandlingKind )
            {
                this.parentStack.Pop();
            }


            /// <summary>
            /// A sequence always sits directly in the innermost open block. GetSyntaxSequence may
            /// return an object created earlier, for example by EnterExceptionHandler for a
            /// handler's first sequence, and Initialize then binds that same object to the sequence
            /// and its block.
            /// </summary>
            public void EnterInstructionSequence( InstructionSequence sequence )
            {
                SyntaxInstructionBlock instructionBlock = (SyntaxInstructionBlock) this.CurrentParent;

                // Create and register instruction sequence.
                SyntaxInstructionSequence instructionSequence = this.methodBody.GetSyntaxSequence( sequence );
                instructionSequence.Initialize( instructionBlock, sequence );

                // Register instruction sequence in instruction block.
                instructionBlock.AppendInstructionSequence( instructionSequence );
            }


            public void LeaveInstructionSequence( InstructionSequence sequence )
            {
            }


            /// <summary>
            /// Chooses the handler kind and its temporaries. A filter gets two Object temporaries,
            /// one for the handler and one for the filter's input; a typed catch gets one temporary
            /// of its catch type; finally and fault get none. Unknown options throw
            /// ArgumentOutOfRangeException.
            /// </summary>
            public void EnterExceptionHandler( ExceptionHandler handler )
            {
                // Create variables.

                StackVariable variable = null;
                StackVariable filterVariable = null;

                SyntaxElementKind elementKind;

                switch ( handler.Options )
                {
                    case System.Reflection.ExceptionHandlingClauseOptions.Fault:
                        elementKind = SyntaxElementKind.Catch;
                        break;

                    case System.Reflection.ExceptionHandlingClauseOptions.Filter:
                        variable = this.methodBody.CreateVariable( this.methodBody.module.Cache
                                                                       .GetIntrinsic( IntrinsicType.Object ) );

                        filterVariable = this.methodBody.CreateVariable( this.methodBody.module.Cache
                                                                             .GetIntrinsic( IntrinsicType.Object ) );

                        elementKind = SyntaxElementKind.Filter;
                        break;

                    case System.Reflection.ExceptionHandlingClauseOptions.Clause:
                        variable = this.methodBody.CreateVariable( handler.CatchType );
                        elementKind = SyntaxElementKind.Catch;
                        break;

                    case System.Reflection.ExceptionHandlingClauseOptions.Finally:
                        elementKind = SyntaxElementKind.Finally;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // The protected block that owns the handler, which must already be registered
                // under its token.
                SyntaxInstructionBlock parentBlock = this.methodBody.syntaxInstructionBlocks[handler.Parent.Token];

                // Create the new exception handler.
                SyntaxExceptionHandler variableExceptionHandler = new SyntaxExceptionHandler( parentBlock, elementKind, variable?.VariableType, variable, filterVariable );

                // Initialize variables in blocks.
                if ( handler.FilterBlock != null )
                {
                    // A filter starts with the exception on the stack, so its first sequence gets
                    // filterVariable as a one-slot input stack and is marked as entered from
                    // outside.
                    InstructionSequence filterInstructionSequence = handler.FilterBlock.FindFirstInstructionSequence();
                    SyntaxInstructionSequence filterSyntaxSequence = this.methodBody.GetSyntaxSequence( filterInstructionSequence );

                    filterSyntaxSequence.SetStackVariables( new[] { filterVariable } );
                    this.methodBody.SetStackState( filterInstructionSequence );
                }

                InstructionSequence instructionSequence = handler.HandlerBlock.FindFirstInstructionSequence();
                // Catch and filter handlers also start with the exception on the stack, held in
                // variable; finally and fault handlers start with an empty stack. Every handler's
                // first sequence then gets a null predecessor.
                if ( handler.Options != System.Reflection.ExceptionHandlingClauseOptions.Finally &&
                     handler.Options != System.Reflection.ExceptionHandlingClauseOptions.Fault )
                {
                    SyntaxInstructionSequence syntaxInstructionSequence = this.methodBody.GetSyntaxSequence( instructionSequence );
                    syntaxInstructionSequence.SetStackVariables( new[] { variable } );
                }

                this.methodBody.SetStackState( instructionSequence );

                // Set the last variable exception handler as the current one for being parent of enclosed blocks.
                parentBlock.AppendExceptionHandler( variableExceptionHandler );
                // Pushed so that the handler and filter blocks entered next attach to this
                // handler.
                this.parentStack.Push( variableExceptionHandler );
            }


            /// <summary>
            /// Pops the handler pushed by EnterExceptionHandler.
            /// </summary>
            public void LeaveExceptionHandler( ExceptionHandler handler )
            {
                this.parentStack.Pop();
            }


            /// <summary>
            /// Throws NotSupportedException, since this walk only builds structure and never visits
            /// single instructions.
            /// </summary>
            public void VisitInstruction( InstructionReader reader )
            {
                throw new NotSupportedException();
            }
        }
    }
}
