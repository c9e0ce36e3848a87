/*
 * Records where the debugger needs to know about an async state machine: its kick-off method, the
 * catch handler offset, and yield and breakpoint offsets, all fixed at construction.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Platform.WindowsPdb
{
    struct PdbAsyncMethodInfo
    {
        public MethodDefDeclaration StateMachineKickOffMethod { get; }

        public int CatchHandlerOffset { get; }

        /// <summary>
        /// The array is kept as passed, not copied, so later changes by the caller show through
        /// this property.
        /// </summary>
        public int[] YieldOffsets { get; }

        public int[] BreakpointOffsets { get; }

        public PdbAsyncMethodInfo(MethodDefDeclaration stateMachineKickOffMethod, int catchHandlerOffset,
            int[] yieldOffsets, int[] breakpointOffsets)
        {
            this.StateMachineKickOffMethod = stateMachineKickOffMethod;
            this.CatchHandlerOffset = catchHandlerOffset;
            this.YieldOffsets = yieldOffsets;
            this.BreakpointOffsets = breakpointOffsets;
        }
    }
}
