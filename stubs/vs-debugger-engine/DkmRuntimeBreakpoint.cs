// Stands in for Microsoft.VisualStudio.Debugger.Breakpoints.DkmRuntimeBreakpoint and DkmRuntimeInstructionBreakpoint of
// the IDE debugger's engine API (Concord, not served): a breakpoint the engine sets in the runtime, for one thread or
// (thread null) all. Only what the code uses.
using System;

namespace Microsoft.VisualStudio.Debugger.Breakpoints
{
    public abstract partial class DkmRuntimeBreakpoint : DkmDataContainer
    {
        protected DkmRuntimeBreakpoint( Guid sourceId, DkmThread thread )
        {
            this.SourceId = sourceId;
            this.Thread = thread;
        }

        public Guid SourceId { get; }

        public DkmThread Thread { get; }

        public abstract DkmRuntimeInstance RuntimeInstance { get; }

        public bool IsUnloaded { get; set; }

        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Enable and Disable only flip this flag here, whereas the engine arms the breakpoint in
        /// the debugged process or removes it from there, which nothing in this stub does.
        /// </summary>
        public void Enable() => this.IsEnabled = true;

        public void Disable() => this.IsEnabled = false;
    }

    public partial class DkmRuntimeInstructionBreakpoint : DkmRuntimeBreakpoint
    {
        private DkmRuntimeInstructionBreakpoint( Guid sourceId, DkmThread thread, DkmInstructionAddress instructionAddress )
            : base( sourceId, thread )
        {
            this.InstructionAddress = instructionAddress;
        }

        public static DkmRuntimeInstructionBreakpoint Create( Guid sourceId, DkmThread thread, DkmInstructionAddress instructionAddress,
                                                              bool isUserBreakpoint, DkmDataItem dataItem )
        {
            var breakpoint = new DkmRuntimeInstructionBreakpoint( sourceId, thread, instructionAddress );
            instructionAddress.RuntimeInstance.Breakpoints.Add( breakpoint );

            if ( dataItem != null )
            {
                breakpoint.SetDataItem( DkmDataCreationDisposition.CreateNew, dataItem );
            }

            return breakpoint;
        }

        public DkmInstructionAddress InstructionAddress { get; }

        public override DkmRuntimeInstance RuntimeInstance => this.InstructionAddress.RuntimeInstance;
    }
}
