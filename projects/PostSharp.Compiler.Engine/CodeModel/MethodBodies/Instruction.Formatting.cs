namespace PostSharp.Sdk.CodeModel
{
    // The form of Write that 100's state-machine info calls with a mask of the prefixes to keep.
    public sealed partial class Instruction
    {
        /// <summary>
        /// Writes the instruction as <see cref="Write(BaseInstructionWriter)"/>, with only the prefixes of
        /// <paramref name="prefixes"/> (<see cref="InstructionPrefixes.All"/> keeps them all).
        /// </summary>
        public void Write( BaseInstructionWriter writer, InstructionPrefixes prefixes )
        {
            InstructionPrefixes own = this.Prefixes;
            this.Prefixes = own & prefixes;
            try
            {
                this.Write( writer );
            }
            finally
            {
                this.Prefixes = own;
            }
        }
    }
}
