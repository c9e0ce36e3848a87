/*
 * Implicit numbering gives 0, 1 and 2, so numeric comparisons follow declaration order.
 */
namespace PostSharp.Sdk.Extensibility
{
#pragma warning disable 1591
    internal enum CompilerGenerationLevel
    {
        UserGenerated = 0,
        CompilerGenerated,
        Ignored
    }
}
