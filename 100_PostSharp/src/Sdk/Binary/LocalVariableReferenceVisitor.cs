/*
 * Collects, for one method body, which local variable ordinals are named by instructions and which
 * of those have no debug symbol visible at that point. Only VisitInstruction does any work; the
 * block and sequence callbacks are empty, so the result comes purely from each instruction's
 * local-variable operand. The two public arrays are read after the body has been visited, as
 * MethodBodyWriter does when it drops unreferenced locals.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Visits the instructions to identify local variables
    /// referenced or with missing symbols.
    /// </summary>
    class LocalVariableReferenceVisitor : IMethodBodyVisitor
    {
        /// <summary>
        /// Length equal to <see cref="MethodBodyDeclaration.LocalVariableMaxOrdinal"/>
        /// and such that each non-zero element correspond to a local variable
        /// with a missing symbol.
        /// </summary>
        public bool[] LocalVariableHasMissingSymbol {get; private set; }

        /// <summary>
        /// Length equal to <see cref="MethodBodyDeclaration.LocalVariableMaxOrdinal"/>
        /// and such that each non-zero element correspond to a referenced local variable.
        /// </summary>
        public bool[] LocalVariableHasReference {get; private set; }

        /// <summary>
        /// Both arrays are indexed by local ordinal and start all false; LocalVariableMaxOrdinal
        /// must cover every ordinal an instruction can name, since VisitInstruction indexes them
        /// directly.
        /// </summary>
        public LocalVariableReferenceVisitor(MethodBodyDeclaration methodBody )
        {
            LocalVariableHasMissingSymbol = new bool[methodBody.LocalVariableMaxOrdinal];
            LocalVariableHasReference = new bool[methodBody.LocalVariableMaxOrdinal]; 
        }


        /// <summary>
        /// No per-block or per-sequence state is kept; scope information comes from the reader when
        /// a symbol is looked up.
        /// </summary>
        public void EnterInstructionBlock( InstructionBlock instructionBlock ) { }

        public void LeaveInstructionBlock( InstructionBlock instructionBlock ) { }

        public void EnterInstructionSequence( InstructionSequence instructionSequence ) { }

        public void LeaveInstructionSequence( InstructionSequence instructionSequence ) { }

        public void VisitInstruction( InstructionReader reader )
        {
            // -1 means that this instruction names no local; any real ordinal is non-negative.
            short localVariableOrdinal = -1;

            UncompressedOpCode uncompressedOpCode = OpCodeMap.GetUncompressedOpCode( reader.CurrentInstruction.OpCodeNumber );

            // When OpCodeMap maps the opcode to a form that has an operand, the ordinal is read
            // from the mapped opcode's Operand, not from the instruction itself.
            if (!uncompressedOpCode.IsNull && uncompressedOpCode.HasOperand)
            {
               
                // Arguments share the InlineVar operand type with locals, so IsParameterOperand
                // filters them out.
                if (uncompressedOpCode.OperandType == System.Reflection.Emit.OperandType.InlineVar &&
                    !OpCodeMap.IsParameterOperand( uncompressedOpCode.OpCodeNumber ) )
                {
                   
                    localVariableOrdinal = (short) uncompressedOpCode.Operand;
                }
            }
            else
            {
                // Otherwise the instruction carries its own operand: 16-bit for InlineVar and
                // 8-bit for ShortInlineVar, so a byte operand of 5 yields ordinal 5. Any other
                // operand type leaves the ordinal at -1.
                OpCodeNumber ccode = reader.CurrentInstruction.OpCodeNumber;

                System.Reflection.Emit.OperandType operandType = reader.CurrentInstruction.OperandType;

                switch (operandType)
                {
                    case System.Reflection.Emit.OperandType.InlineVar:
                        if (!OpCodeMap.IsParameterOperand( ccode ))
                        {
                            localVariableOrdinal = reader.CurrentInstruction.Int16Operand;
                        }
                        break;

                    case System.Reflection.Emit.OperandType.ShortInlineVar:
                        if (!OpCodeMap.IsParameterOperand( ccode ))
                        {
                            localVariableOrdinal = reader.CurrentInstruction.ByteOperand;
                        }
                        break;

                   
                }
            }

            if (localVariableOrdinal != -1)
            {
                this.LocalVariableHasReference[localVariableOrdinal] = true;
                // A referenced local whose symbol the reader cannot resolve here is traced with
                // its block and instruction and flagged in LocalVariableHasMissingSymbol.
                if (reader.GetLocalVariableSymbol( localVariableOrdinal ) == null)
                {
                    CoreTrace.ModuleWriter?.WriteLine(
                        "Reference to local variable with missing symbol in block {{{0}}}, instruction {{{1}}}, local {{{2}}}.",
                        reader.CurrentInstructionBlock, reader.CurrentInstruction, localVariableOrdinal );
                    LocalVariableHasMissingSymbol[localVariableOrdinal] = true;
                }
            }
        }
    }
}
