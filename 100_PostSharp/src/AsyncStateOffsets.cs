/*
 * Bundles a kickoff method with a catch-handler offset and two offset arrays, one for yields and
 * one for resumes. The constructor sets them once and keeps the arrays as passed.
 */
using PostSharp.Sdk.CodeModel;

internal sealed class AsyncStateOffsets
{
    public readonly MethodDefDeclaration KickoffMethod;
    public readonly int CatchHandlerOffset;
    public readonly int[] YieldOffsets;
    public readonly int[] ResumeOffsets;

    public AsyncStateOffsets( MethodDefDeclaration kickoffMethod, int catchHandlerOffset, int[] yieldOffsets, int[] resumeOffsets )
    {
        this.KickoffMethod = kickoffMethod;
        this.CatchHandlerOffset = catchHandlerOffset;
        this.YieldOffsets = yieldOffsets;
        this.ResumeOffsets = resumeOffsets;
    }
}
