namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Determines how the exception-handling clauses of an <see cref="InstructionBlock"/>
    /// interact with outside <see cref="InstructionSequence"/>s.
    /// </summary>
    public enum InstructionBlockExceptionHandlingKind
    {
        /// <summary>
        /// An exception <see cref="InstructionBlock"/> cannot contain other <see cref="InstructionBlock"/>s
        /// that are themselves exception blocks. Otherwise, exceptions clauses can apply to an outside
        /// <see cref="InstructionSequence"/>, which is the Common Language Infrastructure's default.
        /// </summary>
        Default,

        /// <summary>
        /// Exceptions raised in the <see cref="InstructionBlock"/> can be caught
        /// only by a catch clause belonging to the block and do not apply to outside
        /// instructions.
        /// </summary>
        ExceptionHandler,

        /// <summary>
        /// Exceptions raised in the <see cref="InstructionBlock"/> can be caught only
        /// by an exception filter or exception finalizer situated outside of the block and do
        /// not apply to outside instructions.
        /// </summary>
        ExceptionFilter
    }
}
