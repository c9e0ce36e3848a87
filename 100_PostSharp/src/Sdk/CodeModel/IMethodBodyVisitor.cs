namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Interface to be implemented by classed willing to visit the body of a method.
    /// </summary>
    public interface IMethodBodyVisitor
    {
        /// <summary>
        /// Invoked before visiting all statements in an <see cref="InstructionBlock"/>.
        /// </summary>
        /// <param name="instructionBlock">An <see cref="InstructionBlock"/>.</param>
        void EnterInstructionBlock( InstructionBlock instructionBlock );

        /// <summary>
        /// Invoked after visiting all statements in an <see cref="InstructionBlock"/>.
        /// </summary>
        /// <param name="instructionBlock">An <see cref="InstructionBlock"/>.</param>
        void LeaveInstructionBlock( InstructionBlock instructionBlock );

        /// <summary>
        /// Invoked before visiting all statements in an <see cref="InstructionSequence"/>.
        /// </summary>
        /// <param name="instructionSequence">An <see cref="InstructionSequence"/>.</param>
        void EnterInstructionSequence( InstructionSequence instructionSequence );

        /// <summary>
        /// Invoked after visiting all statements in an <see cref="InstructionSequence"/>.
        /// </summary>
        /// <param name="instructionSequence">An <see cref="InstructionSequence"/>.</param>
        void LeaveInstructionSequence( InstructionSequence instructionSequence );

        /// <summary>
        /// Invoked for each instruction.
        /// </summary>
        /// <param name="instructionReader">A <see cref="InstructionReader"/> positionned on the current instruction.</param>
        void VisitInstruction( InstructionReader instructionReader );
    }
}
