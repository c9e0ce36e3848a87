namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Specifies whether an <see cref="InstructionBlock"/> is a <see cref="ExceptionHandler"/>, 
    /// an <see cref="ExceptionFilter"/>, or ordinary code.
    /// </summary>
    public enum InstructionBlockExceptionHandlingKind
    {
        /// <summary>
        /// The <see cref="InstructionBlock"/> is an ordinary <see cref="InstructionBlock"/>.
        /// </summary>
        /// <seealso cref="InstructionBlock"/>
        Default,

        /// <summary>
        /// The <see cref="InstructionBlock"/> is an <see cref="ExceptionHandler"/>.
        /// </summary>
        /// <seealso cref="ExceptionHandler"/>
        ExceptionHandler,

        /// <summary>
        /// The <see cref="InstructionBlock"/> is an <see cref="ExceptionFilter"/>.
        /// </summary>
        /// <seealso cref="ExceptionFilter"/>
        ExceptionFilter,
    }
}
