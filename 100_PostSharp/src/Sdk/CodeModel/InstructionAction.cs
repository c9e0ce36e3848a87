/*
 * A callback that receives an InstructionReader and returns a bool.
 */
namespace PostSharp.Sdk.CodeModel
{
    public delegate bool InstructionAction(InstructionReader reader);
}
