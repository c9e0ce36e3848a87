using System;
using System.Collections.Generic;
using PostSharp.Collections;
using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents the contents of an exception block containing sub-blocks, sequences, and exception handlers.
    /// </summary>
    /// <remarks>
    /// <para>This class implements efficient enumeration of its children expressions, namely <see cref="IReadOnlyLinkedList{T}"/>.</para>
    /// </remarks>
    /// <seealso cref="ISyntaxMethodBody.Root"/>
    public sealed class SyntaxInstructionBlock
        : IBlockExpression, IReadOnlyLinkedList<IExpression>, IReadOnlyLinkedList<ISyntaxExceptionHandler>, ILinkedListNode<IBlockExpression>
    {
        private readonly SyntaxMethodBody methodBody;
        private readonly ISyntaxElement parentElement;
        private readonly InstructionBlock instructionBlock;
        private SyntaxExceptionHandler firstExceptionHandler;
        private SyntaxExceptionHandler lastExceptionHandler;
        private SyntaxInstructionBlock firstChildInstructionBlock;
        private SyntaxInstructionBlock lastChildInstructionBlock;
        private SyntaxInstructionSequence firstInstructionSequence;
        private SyntaxInstructionSequence lastInstructionSequence;
        private SyntaxInstructionBlock nextSiblingInstructionBlock;
        private SyntaxInstructionBlock previousSiblingInstructionBlock;

        internal SyntaxInstructionBlock(SyntaxMethodBody methodBody, ISyntaxElement parentElement, InstructionBlock instructionBlock)
        {
            this.methodBody = methodBody;
            this.parentElement = parentElement;
            this.instructionBlock = instructionBlock;
        }

        #region ISyntaxElement Members

        ISyntaxMethodBody ISyntaxElement.ParentMethodBody
        {
            get { return this.MethodBody; }
        }

        ISyntaxElement ISyntaxElement.ParentElement
        {
            get { return this.parentElement; }
        }

        SyntaxElementKind ISyntaxElement.SyntaxElementKind
        {
            get { return SyntaxElementKind.InstructionBlock; }
        }

        #endregion


        /// <summary>
        /// Gets the first exception handler of the current block or <b>null</b> if the current block does not contain any exception handler.
        /// </summary>
        public SyntaxExceptionHandler FirstExceptionHandler
        {
            get { return this.firstExceptionHandler; }
            internal set { this.firstExceptionHandler = value; }
        }

        /// <summary>
        /// Gets the last exception handler of the current block or <b>null</b> if the current block does not contain any exception handler.
        /// </summary>
        public SyntaxExceptionHandler LastExceptionHandler
        {
            get { return this.lastExceptionHandler; }
            internal set { this.lastExceptionHandler = value; }
        }
        /// <summary>
        /// Gets the first child block of the current block or <b>null</b> if the current block
        /// does not contain any child block.
        /// </summary>
        public SyntaxInstructionBlock FirstChildInstructionBlock
        {
            get { return this.firstChildInstructionBlock; }
            internal set { this.firstChildInstructionBlock = value; }
        }

        /// <summary>
        /// Gets the last child block of the current block or <b>null</b> if the current block
        /// does not contain any child block.
        /// </summary>
        public SyntaxInstructionBlock LastChildInstructionBlock
        {
            get { return this.lastChildInstructionBlock; }
            internal set { this.lastChildInstructionBlock = value; }
        }

        /// <summary>
        /// Gets the first instruction sequence of the current block or <b>null</b> if the current block does not contain any instruction sequence.
        /// </summary>
        public SyntaxInstructionSequence FirstInstructionSequence
        {
            get { return this.firstInstructionSequence; }
            internal set { this.firstInstructionSequence = value; }
        }

        /// <summary>
        /// Gets the last instruction sequence of the current block or <b>null</b> if the current block does not contain any instruction sequence.
        /// </summary>
        public SyntaxInstructionSequence LastInstructionSequence
        {
            get { return this.lastInstructionSequence; }
            internal set { this.lastInstructionSequence = value; }
        }

        /// <summary>
        /// Gets the block immediately following this one, or <b>null</b> if there is no following block.
        /// </summary>
        public SyntaxInstructionBlock NextSiblingInstructionBlock
        {
            get { return this.nextSiblingInstructionBlock; }
            internal set { this.nextSiblingInstructionBlock = value; }
        }

        /// <summary>
        /// Gets the block immediately preceding this one, or <b>null</b> if there is no preceding block.
        /// </summary>
        public SyntaxInstructionBlock PreviousSiblingInstructionBlock
        {
            get { return this.previousSiblingInstructionBlock; }
            internal set { this.previousSiblingInstructionBlock = value; }
        }

        #region Linked list manipulation

        internal void AppendChildInstructionBlock(SyntaxInstructionBlock newChild)
        {
            if (this.LastChildInstructionBlock != null)
            {
                newChild.PreviousSiblingInstructionBlock = this.LastChildInstructionBlock;
                this.LastChildInstructionBlock.NextSiblingInstructionBlock = newChild;
                this.LastChildInstructionBlock = newChild;
            }
            else
            {
                this.FirstChildInstructionBlock = newChild;
                this.LastChildInstructionBlock = newChild;
            }
        }

       
        internal void AppendExceptionHandler(SyntaxExceptionHandler newExceptionHandler)
        {
            if (LastExceptionHandler != null)
            {
                newExceptionHandler.PreviousSiblingExceptionHandler = LastExceptionHandler;
                LastExceptionHandler.NextSiblingExceptionHandler = newExceptionHandler;
                LastExceptionHandler = newExceptionHandler;
            }
            else
            {
                FirstExceptionHandler = newExceptionHandler;
                LastExceptionHandler = newExceptionHandler;
            }
        }

        internal void AppendInstructionSequence(SyntaxInstructionSequence newSequence)
        {
            if (this.LastInstructionSequence != null)
            {
                newSequence.PreviousSiblingInstructionSequence = this.LastInstructionSequence;
                this.LastInstructionSequence.NextSiblingInstructionSequence = newSequence;
                this.LastInstructionSequence = newSequence;
            }
            else
            {
                this.FirstInstructionSequence = newSequence;
                this.LastInstructionSequence = newSequence;
            }
        }

        #endregion

        #region IBlockExpression Members

        Type IExpression.ReturnType
        {
            get { return null; }
        }

        IBlockExpression ILinkedListNode<IBlockExpression>.Value
        {
            get { return this; }
        }

        ILinkedListNode<IBlockExpression> ILinkedListNode<IBlockExpression>.Previous
        {
            get { return this.PreviousSiblingInstructionBlock; }
        }

        ILinkedListNode<IBlockExpression> ILinkedListNode<IBlockExpression>.Next
        {
            get { return this.NextSiblingInstructionBlock; }
        }

        string IBlockExpression.Label
        {
            get { return null; }
        }

        IReadOnlyLinkedList<IExpression> IBlockExpression.Items
        {
            get { return this; }
        }

        IReadOnlyLinkedList<ISyntaxExceptionHandler> IBlockExpression.ExceptionHandlers
        {
            get { return this; }
        }

        IList<ISyntaxLocalVariable> IBlockExpression.LocalVariables
        {
            get { return this.instructionBlock.GetLocalVariables(); }
        }

        #endregion

        ILinkedListNode<IExpression> IReadOnlyLinkedList<IExpression>.First
        {
            get { return (ILinkedListNode<IExpression>)this.firstChildInstructionBlock ?? (ILinkedListNode<IExpression>)this.firstInstructionSequence; }
        }

        ILinkedListNode<ISyntaxExceptionHandler> IReadOnlyLinkedList<ISyntaxExceptionHandler>.Last
        {
            get { return this.lastExceptionHandler; }
        }

        bool IReadOnlyLinkedList<ISyntaxExceptionHandler>.IsEmpty
        {
            get { return this.firstExceptionHandler == null; }
        }

        ILinkedListNode<ISyntaxExceptionHandler> IReadOnlyLinkedList<ISyntaxExceptionHandler>.First
        {
            get { return this.firstExceptionHandler; }
        }

        ILinkedListNode<IExpression> IReadOnlyLinkedList<IExpression>.Last
        {
            get { return (ILinkedListNode<IExpression>)this.lastInstructionSequence ?? (ILinkedListNode<IExpression>)this.lastChildInstructionBlock; }
        }

        bool IReadOnlyLinkedList<IExpression>.IsEmpty
        {
            get { return this.firstChildInstructionBlock == null && this.lastInstructionSequence == null; }
        }

        /// <summary>
        /// Gets the <see cref="SyntaxMethodBody"/> to which the current node belongs.
        /// </summary>
        public SyntaxMethodBody MethodBody
        {
            get { return this.methodBody; }
        }
    }
}
