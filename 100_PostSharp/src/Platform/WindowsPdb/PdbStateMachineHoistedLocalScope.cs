/*
 * Adapts a StateMachineHoistedLocalScope to the IDebugStateMachineHoistedLocalScope interface,
 * forwarding both the start and end offsets to the wrapped value on each access.
 */
using PostSharp.Platform.WindowsPdb.CustomDebugInfo;
using PostSharp.Sdk.Binary.Debug;

namespace PostSharp.Platform.WindowsPdb
{
    internal class PdbStateMachineHoistedLocalScope : IDebugStateMachineHoistedLocalScope
    {
        private StateMachineHoistedLocalScope wrapped;

        public int StartOffset => this.wrapped.StartOffset;
        public int EndOffset => this.wrapped.EndOffset;

        public PdbStateMachineHoistedLocalScope(StateMachineHoistedLocalScope wrapped)
        {
            this.wrapped = wrapped;
        }
    }
}
