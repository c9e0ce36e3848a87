/*
 * A DkmDataItem that groups what is recorded for a breakpoint: its kind, thread and stepper, a
 * list of runtime instruction breakpoints, whether the same stepper is required, and whether it
 * was hit.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.Stepping;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Debugging.Server
{
    internal class BreakpointData : DkmDataItem
    {
        public readonly BreakpointKind Kind;
        public readonly IList<DkmRuntimeInstructionBreakpoint> BreakpointsToClean;
        public readonly DkmStepper Stepper;
        public readonly DkmThread Thread;
        public readonly bool RequireSameStepper;
        /// <summary>
        /// Unlike the readonly fields, this can be set after construction; it starts false because
        /// the constructor never sets it.
        /// </summary>
        public bool WasHit { get; set; }

        public BreakpointData(DkmThread thread, BreakpointKind kind, DkmStepper stepper, IList<DkmRuntimeInstructionBreakpoint> breakpointsToClean, bool requireSameStepper)
        {
            this.Thread = thread;
            this.Kind = kind;
            this.BreakpointsToClean = breakpointsToClean;
            this.RequireSameStepper = requireSameStepper;
            this.Stepper = stepper;
        }
    }
}
