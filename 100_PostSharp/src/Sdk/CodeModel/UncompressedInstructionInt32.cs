/*
 * Pairs an opcode number with a 32-bit integer operand, both fixed when the value is built.
 */
namespace PostSharp.Sdk.CodeModel
{
    public struct UncompressedInstructionInt32
    {
        public readonly OpCodeNumber OpCodeNumber;
        public readonly int Operand;

        /// <summary>
        /// Internal, so only the declaring assembly can create non-default values.
        /// </summary>
        internal UncompressedInstructionInt32( OpCodeNumber opCodeNumber, int operand )
        {
            this.OpCodeNumber = opCodeNumber;
            this.Operand = operand;
        }
    }
}
