namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Defines methods that are called from methods of the PostSharp.Sdk.CodeModel
    /// namespace when disassembling a method body.
    /// </summary>
    public interface IMethodBodyVisitor
    {
        /// <summary>
        /// exceptionHandlingKind says whether the block is ordinary code, an exception handler or
        /// an exception filter.
        /// </summary>
        void EnterInstructionBlock( InstructionBlock instructionBlock, InstructionBlockExceptionHandlingKind exceptionHandlingKind );

        void LeaveInstructionBlock( InstructionBlock instructionBlock, InstructionBlockExceptionHandlingKind exceptionHandlingKind );

        void EnterInstructionSequence( InstructionSequence instructionSequence );

        void LeaveInstructionSequence( InstructionSequence instructionSequence );

        void EnterExceptionHandler( ExceptionHandler exceptionHandler );

        void LeaveExceptionHandler( ExceptionHandler exceptionHandler );

        /// <summary>
        /// Receives an InstructionReader rather than the visited element itself, unlike the other
        /// callbacks.
        /// </summary>
        void VisitInstruction( InstructionReader instructionReader );
    }
}
