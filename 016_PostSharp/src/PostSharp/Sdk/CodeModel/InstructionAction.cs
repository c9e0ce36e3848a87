using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A delegate type for methods that can visit a body (see <see cref="MethodBodyDisassembler.Disassemble"/>).
    /// </summary>
    /// <param name="reader">An <see cref="InstructionReader"/>.</param>
    public delegate bool InstructionAction(InstructionReader reader);
}
