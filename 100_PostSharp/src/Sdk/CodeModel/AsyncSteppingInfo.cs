/*
 * Holds a list of yield offsets and a list of resume offsets in read-only fields, set once by the
 * constructor from the given references.
 */
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel
{
    internal sealed class AsyncSteppingInfo
    {
        public readonly IReadOnlyList<int> YieldOffsets;
        public readonly IReadOnlyList<int> ResumeOffsets;

        public AsyncSteppingInfo(IReadOnlyList<int> yieldOffsets, IReadOnlyList<int> resumeOffsets)
        {
            this.YieldOffsets = yieldOffsets;
            this.ResumeOffsets = resumeOffsets;
        }
    }
}
