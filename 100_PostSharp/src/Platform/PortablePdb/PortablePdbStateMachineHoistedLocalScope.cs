/*
 * Immutable pair of IL offsets marking where a hoisted state machine local is in scope.
 */
using PostSharp.Sdk.Binary.Debug;

namespace PostSharp.Platform.PortablePdb
{
    sealed class PortablePdbStateMachineHoistedLocalScope : IDebugStateMachineHoistedLocalScope
    {
        public PortablePdbStateMachineHoistedLocalScope( int startOffset, int endOffset )
        {
            this.StartOffset = startOffset;
            // Nothing checks that start does not exceed end, so callers must supply an ordered
            // pair.
            this.EndOffset = endOffset;
        }

        public int StartOffset { get; }
        public int EndOffset { get; }
    }
}
