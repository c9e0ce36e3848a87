using System;
using PostSharp.Collections;
using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents an exception handler (<c>catch</c> or <c>finally</c>) of a <see cref="SyntaxInstructionBlock"/>.
    /// </summary>
    public sealed class SyntaxExceptionHandler : ISyntaxExceptionHandler, ISyntaxElement, ILinkedListNode<ISyntaxExceptionHandler>
    {
        private ITypeSignature exceptionType;

        private SyntaxElementKind exceptionHandlerKind;

        private SyntaxInstructionBlock parentInstructionBlock;

        private StackVariable handlerVariable;

        private StackVariable filterVariable;

        private SyntaxInstructionBlock handlerBlock;

        private SyntaxInstructionBlock filterBlock;

        private SyntaxExceptionHandler nextSiblingExceptionHandler;

        private SyntaxExceptionHandler previousSiblingExceptionHandler;

        internal SyntaxExceptionHandler(
            SyntaxInstructionBlock parentInstructionBlock,
            SyntaxElementKind exceptionHandlerKind,
            ITypeSignature exceptionType,
            StackVariable handlerVariable,
            StackVariable filterVariable)
        {
            this.ParentInstructionBlock = parentInstructionBlock;
            this.ExceptionHandlerKind = exceptionHandlerKind;
            this.ExceptionType = exceptionType;
            this.FilterVariable = filterVariable;
            this.HandlerVariable = handlerVariable;
        }

        /// <summary>
        /// Gets the type of exceptions handled by the current <see cref="SyntaxExceptionHandler"/>.
        /// This property can return <b>null</b> if the <see cref="ExceptionHandlerKind"/> is not
        /// <see cref="SyntaxElementKind.Catch"/>.
        /// </summary>
        public ITypeSignature ExceptionType
        {
            get { return this.exceptionType; }
            private set { this.exceptionType = value; }
        }

        /// <summary>
        /// Gets the exception handler kind, i.e. one of <see cref="SyntaxElementKind.Finally"/>,
        /// <see cref="SyntaxElementKind.Catch"/> or <see cref="SyntaxElementKind.Fault"/>.
        /// </summary>
        public SyntaxElementKind ExceptionHandlerKind
        {
            get { return this.exceptionHandlerKind; }
            private set { this.exceptionHandlerKind = value; }
        }

        /// <summary>
        /// Gets the <see cref="SyntaxInstructionBlock"/> to which the current node belongs.
        /// </summary>
        public SyntaxInstructionBlock ParentInstructionBlock
        {
            get { return this.parentInstructionBlock; }
            private set { this.parentInstructionBlock = value; }
        }

        /// <summary>
        /// Gets a variable that must be placed at the evaluation stack before the current handler is executed
        /// (<c>catch</c> or <c>filter</c> block). It points to the current exception.
        /// This property can return <b>null</b> if the <see cref="ExceptionHandlerKind"/> is
        /// not <see cref="SyntaxElementKind.Catch"/>.
        /// </summary>
        public StackVariable HandlerVariable
        {
            get { return this.handlerVariable; }
            private set { this.handlerVariable = value; }
        }

        /// <summary>
        /// Gets a variable that must be placed at the evaluation stack before the filter
        /// is executed (<c>filter</c> block).
        /// This property can return <b>null</b> if the <see cref="FilterBlock"/> is
        /// <b>null</b>.
        /// </summary>
        public StackVariable FilterVariable
        {
            get { return this.filterVariable; }
            private set { this.filterVariable = value; }
        }

        /// <summary>
        /// Gets a <see cref="SyntaxInstructionBlock"/> defining the catch or finally clause.
        /// </summary>
        public SyntaxInstructionBlock HandlerBlock
        {
            get { return this.handlerBlock; }
            internal set { this.handlerBlock = value; }
        }

        /// <summary>
        /// Gets a <see cref="SyntaxInstructionBlock"/> defining the filter. This property is not <b>null</b>
        /// if the <see cref="ExceptionHandlerKind"/> is <see cref="SyntaxElementKind.Filter"/>.
        /// </summary>
        public SyntaxInstructionBlock FilterBlock
        {
            get { return this.filterBlock; }
            internal set { this.filterBlock = value; }
        }

        /// <summary>
        /// Gets the <see cref="SyntaxExceptionHandler"/> immediately following the current node, or <b>null</b>
        /// if the current node is the last node of its holding collection.
        /// </summary>
        public SyntaxExceptionHandler NextSiblingExceptionHandler
        {
            get { return this.nextSiblingExceptionHandler; }
            internal set { this.nextSiblingExceptionHandler = value; }
        }

        /// <summary>
        /// Gets the <see cref="SyntaxExceptionHandler"/> immediately preceding the current node, or <b>null</b>
        /// if the current node is the first node of its holding collection.
        /// </summary>
        public SyntaxExceptionHandler PreviousSiblingExceptionHandler
        {
            get { return this.previousSiblingExceptionHandler; }
            internal set { this.previousSiblingExceptionHandler = value; }
        }

        #region ISyntaxExceptionHandler Members

        ISyntaxMethodBody ISyntaxElement.ParentMethodBody
        {
            get { return this.ParentInstructionBlock.MethodBody; }
        }

        ISyntaxElement ISyntaxElement.ParentElement
        {
            get { return this.ParentInstructionBlock; }
        }

        SyntaxElementKind ISyntaxElement.SyntaxElementKind
        {
            get { return this.ExceptionHandlerKind; }
        }

        Type ISyntaxExceptionHandler.ExceptionType
        {
            get
            {
                if (ExceptionType != null)
                {
                    return ExceptionType.GetSystemType(null, null, BindingOptions.Default);
                }
                else
                {
                    return null;
                }
            }
        }

        IBlockExpression ISyntaxExceptionHandler.FilterBlock
        {
            get { return this.FilterBlock; }
        }

        IBlockExpression ISyntaxExceptionHandler.HandlerBlock
        {
            get { return this.HandlerBlock; }
        }

        ISyntaxLocalVariable ISyntaxExceptionHandler.HandlerLocalVariable
        {
            get { return this.HandlerVariable; }
        }

        ISyntaxLocalVariable ISyntaxExceptionHandler.FilterLocalVariable
        {
            get { return this.FilterVariable; }
        }

        #endregion

        #region ILinkedListNode<ISyntaxExceptionHandler> Members

        ISyntaxExceptionHandler ILinkedListNode<ISyntaxExceptionHandler>.Value
        {
            get { return this; }
        }

        ILinkedListNode<ISyntaxExceptionHandler> ILinkedListNode<ISyntaxExceptionHandler>.Previous
        {
            get { return this.PreviousSiblingExceptionHandler; }
        }

        ILinkedListNode<ISyntaxExceptionHandler> ILinkedListNode<ISyntaxExceptionHandler>.Next
        {
            get { return this.NextSiblingExceptionHandler; }
        }

        #endregion
    }
}
