namespace PostSharp.Sdk.CodeModel
{
    public abstract partial class BaseInstructionWriter
    {
        /// <summary>
        /// Gets the short (1-byte offset) and long (4-byte offset) forms of a branching opcode given in either form;
        /// an opcode that has only one form is returned in both.
        /// </summary>
        protected static void FindBranchingOpCode( OpCodeNumber code, out OpCodeNumber shortOpCode, out OpCodeNumber longOpCode )
        {
            shortOpCode = OpCodeMap.GetShortBranchOpCode( code );
            longOpCode = OpCodeMap.GetLongBranchOpCode( code );
        }
    }
}
