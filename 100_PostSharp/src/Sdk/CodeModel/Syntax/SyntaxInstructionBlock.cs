/*
 * A block node of the syntax tree built over an InstructionBlock and exposed as an
 * IBlockExpression. It keeps three doubly linked child lists: nested blocks, instruction sequences
 * and exception handlers. Each list is held by its first and last pointers and grows only at the
 * end through the internal Append methods. The same object serves as the read-only linked list of
 * its items and of its exception handlers. The exception-handler kind and the local variables are
 * read through the wrapped InstructionBlock.
 */
#region

using System;
using System.Collections.Generic;
using PostSharp.Collections;
using PostSharp.Reflection.MethodBody;

#endregion

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class SyntaxInstructionBlock : IBlockExpression, IReadOnlyLinkedList<IExceptionHandler>
    {
        private readonly SyntaxMethodBody methodBody;
        private readonly IMethodBodyElement parentElement;
        private readonly InstructionBlock instructionBlock;

        internal SyntaxInstructionBlock(
            SyntaxMethodBody methodBody,
            IMethodBodyElement parentElement,
            InstructionBlock instructionBlock,
            SyntaxExceptionHandler parentExceptionHandler)
        {
            this.methodBody = methodBody;
            this.parentElement = parentElement;
            this.instructionBlock = instructionBlock;
            this.ParentExceptionHandler = parentExceptionHandler;
        }

        IMethodBody IMethodBodyElement.ParentMethodBody => this.MethodBody;

        IMethodBodyElement IMethodBodyElement.ParentElement => this.parentElement;

        MethodBodyElementKind IMethodBodyElement.MethodBodyElementKind => MethodBodyElementKind.InstructionBlock;

        public SyntaxExceptionHandler FirstExceptionHandler { get; internal set; }

        public SyntaxExceptionHandler LastExceptionHandler { get; internal set; }

        public SyntaxInstructionBlock FirstChildInstructionBlock { get; internal set; }

        public SyntaxInstructionBlock LastChildInstructionBlock { get; internal set; }

        public SyntaxInstructionSequence FirstInstructionSequence { get; internal set; }

        public SyntaxInstructionSequence LastInstructionSequence { get; internal set; }

        public SyntaxInstructionBlock NextSiblingInstructionBlock { get; internal set; }

        public SyntaxInstructionBlock PreviousSiblingInstructionBlock { get; internal set; }

        /// <summary>
        /// Tail append. The new node gets a Previous link and the old tail gets a Next link; the
        /// new node's own Next link is left as it is. For example, with children A and B, appending
        /// C gives B.Next = C, C.Previous = B and Last = C. The first append sets both ends to the
        /// same node.
        /// </summary>
        internal void AppendChildInstructionBlock(SyntaxInstructionBlock syntaxInstructionBlock)
        {
            if (this.LastChildInstructionBlock != null)
            {
                syntaxInstructionBlock.PreviousSiblingInstructionBlock = this.LastChildInstructionBlock;
                this.LastChildInstructionBlock.NextSiblingInstructionBlock = syntaxInstructionBlock;
                this.LastChildInstructionBlock = syntaxInstructionBlock;
            }
            else
            {
                this.FirstChildInstructionBlock = syntaxInstructionBlock;
                this.LastChildInstructionBlock = syntaxInstructionBlock;
            }
        }

        /// <summary>
        /// Uses the same tail-append steps as for child blocks, applied to the exception-handler
        /// list.
        /// </summary>
        internal void AppendExceptionHandler(SyntaxExceptionHandler exceptionHandler)
        {
            if (this.LastExceptionHandler != null)
            {
                exceptionHandler.PreviousSiblingExceptionHandler = this.LastExceptionHandler;
                this.LastExceptionHandler.NextSiblingExceptionHandler = exceptionHandler;
                this.LastExceptionHandler = exceptionHandler;
            }
            else
            {
                this.FirstExceptionHandler = exceptionHandler;
                this.LastExceptionHandler = exceptionHandler;
            }
        }

        /// <summary>
        /// Uses the same tail-append steps again, applied to the instruction-sequence list.
        /// </summary>
        internal void AppendInstructionSequence(SyntaxInstructionSequence instructionSequence)
        {
            if (this.LastInstructionSequence != null)
            {
                instructionSequence.PreviousSiblingInstructionSequence = this.LastInstructionSequence;
                this.LastInstructionSequence.NextSiblingInstructionSequence = instructionSequence;
                this.LastInstructionSequence = instructionSequence;
            }
            else
            {
                this.FirstInstructionSequence = instructionSequence;
                this.LastInstructionSequence = instructionSequence;
            }
        }

        /// <summary>
        /// A block yields no value, so its runtime return type is null.
        /// </summary>
        Type IExpression.ReturnType => null;

        IBlockExpression ILinkedListNode<IBlockExpression>.Value => this;

        ILinkedListNode<IBlockExpression> ILinkedListNode<IBlockExpression>.Previous => this.PreviousSiblingInstructionBlock;

        ILinkedListNode<IBlockExpression> ILinkedListNode<IBlockExpression>.Next => this.NextSiblingInstructionBlock;

        /// <summary>
        /// Blocks carry no label of their own.
        /// </summary>
        string IBlockExpression.Label => null;

        public ExceptionHandlerKind ExceptionHandlerKind => this.instructionBlock.ExceptionHandlerKind;

        IExceptionHandler IBlockExpression.ParentExceptionHandler => this.ParentExceptionHandler;

        public SyntaxExceptionHandler ParentExceptionHandler { get; }

        IReadOnlyLinkedList<IExpression> IBlockExpression.Items => this;

        IReadOnlyLinkedList<IExceptionHandler> IBlockExpression.ExceptionHandlers => this;

        /// <summary>
        /// Local variables are read through the wrapped InstructionBlock's IBlockExpression view.
        /// </summary>
        IList<ILocalVariable> IBlockExpression.LocalVariables => ((IBlockExpression) this.instructionBlock).LocalVariables;

        /// <summary>
        /// First and Last draw on both child lists: First prefers the first child block, and Last
        /// prefers the last sequence. For example, a block with child block A1 and sequences S1 and
        /// S2 reports First = A1 and Last = S2. With no child blocks, First is S1.
        /// </summary>
        ILinkedListNode<IExpression> IReadOnlyLinkedList<IExpression>.First => (ILinkedListNode<IExpression>)this.FirstChildInstructionBlock ?? this.FirstInstructionSequence;

        ILinkedListNode<IExceptionHandler> IReadOnlyLinkedList<IExceptionHandler>.Last => this.LastExceptionHandler;

        bool IReadOnlyLinkedList<IExceptionHandler>.IsEmpty => this.FirstExceptionHandler == null;

        ILinkedListNode<IExceptionHandler> IReadOnlyLinkedList<IExceptionHandler>.First => this.FirstExceptionHandler;

        ILinkedListNode<IExpression> IReadOnlyLinkedList<IExpression>.Last => (ILinkedListNode<IExpression>)this.LastInstructionSequence ?? this.LastChildInstructionBlock;

        /// <summary>
        /// The list is empty only when there is no child block and no sequence. Checking
        /// LastInstructionSequence matches checking FirstInstructionSequence, because the first
        /// append sets both.
        /// </summary>
        bool IReadOnlyLinkedList<IExpression>.IsEmpty => this.FirstChildInstructionBlock == null && this.LastInstructionSequence == null;

        /// <summary>
        /// The typed method body is kept here because this class has no Expression base to hold it.
        /// </summary>
        public SyntaxMethodBody MethodBody => this.methodBody;
    }
}
