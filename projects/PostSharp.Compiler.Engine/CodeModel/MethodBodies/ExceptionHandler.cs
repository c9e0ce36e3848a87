using System.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// An exception handler of a protected <see cref="InstructionBlock"/> (the try block): its kind, its handler
    /// block, its filter block (for a filter) and the caught type (for a catch). The handler and filter blocks are
    /// siblings that follow the try block, as in the IL stream.
    /// </summary>
    public sealed partial class ExceptionHandler
    {
        internal ExceptionHandler( ExceptionHandlingClauseOptions options, InstructionBlock handlerBlock, InstructionBlock filterBlock,
                                   ITypeSignature catchType )
        {
            this.Options = options;
            this.HandlerBlock = handlerBlock;
            this.FilterBlock = filterBlock;
            this.CatchType = catchType;
        }

        public ExceptionHandlingClauseOptions Options { get; }

        /// <summary>The protected block.</summary>
        public InstructionBlock TryBlock { get; internal set; }

        public InstructionBlock HandlerBlock { get; }

        public InstructionBlock FilterBlock { get; }

        public ITypeSignature CatchType { get; set; }

        public ExceptionHandler NextSiblingExceptionHandler { get; internal set; }

        public ExceptionHandler PreviousSiblingExceptionHandler { get; internal set; }

        public MethodBodyDeclaration MethodBody => this.HandlerBlock.MethodBody;

        public MethodDefDeclaration Method => this.MethodBody.Method;

        public override string ToString() => this.Options + " handler of " + this.TryBlock;
    }
}
