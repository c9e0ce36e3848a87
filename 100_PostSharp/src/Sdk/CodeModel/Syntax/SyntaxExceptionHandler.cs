using PostSharp.Collections;
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Exception handler for a protected block. Handlers are chained through the sibling
    /// properties, and each handler acts as its own node in a doubly linked list.
    /// </summary>
    public sealed class SyntaxExceptionHandler : IExceptionHandler
    {
        /// <summary>
        /// The block passed in becomes TryBlock. HandlerBlock, FilterBlock and the sibling links
        /// stay null until set internally after construction.
        /// </summary>
        internal SyntaxExceptionHandler(SyntaxInstructionBlock parentInstructionBlock, ExceptionHandlerKind exceptionHandlerKind,
             ITypeSignature exceptionType, StackVariable handlerVariable, StackVariable filterVariable)
        {
            this.TryBlock = parentInstructionBlock;
            this.ExceptionHandlerKind = exceptionHandlerKind;
            this.ExceptionType = exceptionType;
            this.FilterVariable = filterVariable;
            this.HandlerVariable = handlerVariable;
        }

        /// <summary>
        /// Gets the type of exception handled by the current <see cref="IExceptionHandler"/>.
        /// </summary>
        public ITypeSignature ExceptionType { get; private set; }

        /// <summary>
        /// Gets the <see cref="SyntaxInstructionBlock"/> that is protected by the current <see cref="SyntaxExceptionHandler"/>.
        /// </summary>
        public SyntaxInstructionBlock TryBlock { get; private set; }

        public ExceptionHandlerKind ExceptionHandlerKind { get; private set; }

        public StackVariable HandlerVariable { get; private set; }

        public StackVariable FilterVariable { get; private set; }

        /// <summary>
        /// Gets the <see cref="SyntaxInstructionBlock"/> executed when an exception is reported.
        /// </summary>
        public SyntaxInstructionBlock HandlerBlock { get; internal set; }

        /// <summary>
        /// Gets the <see cref="SyntaxInstructionBlock"/> executed to determine if the exception handler
        /// is to be executed.
        /// </summary>
        public SyntaxInstructionBlock FilterBlock { get; internal set; }

        /// <summary>
        /// Gets the <see cref="SyntaxExceptionHandler"/> that follows the current one or <c>null</c> if
        /// the current <see cref="SyntaxExceptionHandler"/> is the last one in the list.
        /// </summary>
        public SyntaxExceptionHandler NextSiblingExceptionHandler { get; internal set; }

        /// <summary>
        /// Gets the <see cref="SyntaxExceptionHandler"/> that precedes the current one or <c>null</c> if
        /// the current <see cref="SyntaxExceptionHandler"/> is the first one in the list.
        /// </summary>
        public SyntaxExceptionHandler PreviousSiblingExceptionHandler { get; internal set; }

        /// <summary>
        /// A null ExceptionType yields a null System.Type rather than a failed resolution.
        /// </summary>
        System.Type IExceptionHandler.ExceptionType => this.ExceptionType?.GetSystemType(null,null, BindingOptions.Default);
        IBlockExpression IExceptionHandler.FilterBlock => this.FilterBlock;
        IBlockExpression IExceptionHandler.HandlerBlock => this.HandlerBlock;
        IBlockExpression IExceptionHandler.TryBlock => this.TryBlock;
        /// <summary>
        /// The stack variables are exposed through the interface as ILocalVariable.
        /// </summary>
        ILocalVariable IExceptionHandler.HandlerLocalVariable => this.HandlerVariable;
        ILocalVariable IExceptionHandler.FilterLocalVariable => this.FilterVariable;
        /// <summary>
        /// Value returns the handler itself, and Previous and Next return the sibling handlers. A
        /// null at either end terminates the list.
        /// </summary>
        IExceptionHandler ILinkedListNode<IExceptionHandler>.Value => this;
        ILinkedListNode<IExceptionHandler> ILinkedListNode<IExceptionHandler>.Previous => this.PreviousSiblingExceptionHandler;
        ILinkedListNode<IExceptionHandler> ILinkedListNode<IExceptionHandler>.Next => this.NextSiblingExceptionHandler;
    }
}
