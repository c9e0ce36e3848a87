/*
 * How finely a method body is visited; Default equals Instruction, 0.
 */
namespace PostSharp.Sdk.CodeModel
{
    public enum MethodBodyVisitLevel
    {
        Default = 0,
        Instruction = 0,
        Sequence = 1,
        Block = 2
    }
}
