/*
 * Wraps one runtime instruction breakpoint and tracks its per-frame instances. Each tracked frame
 * gets at most one InstrumentedBreakpointInstance, which is also recorded in that frame's
 * AssociatedBreakpoints list. On a duplicate or missing frame, CreateInstance, GetInstance and
 * RemoveInstance log a warning and return null or nothing instead of throwing.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.Native;
using Microsoft.VisualStudio.Debugger.Stepping;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Debugging.Server
{
    /// <summary>
    /// InstrumentedThread.SetBreakpoint attaches this to the runtime breakpoint as its data item
    /// and stores it in the thread's breakpoint table.
    /// </summary>
    sealed class InstrumentedBreakpoint : DkmDataItem
    {
        /// <summary>
        /// All instances of this breakpoint per frame.
        /// </summary>
        public Dictionary<InstrumentedFrame, InstrumentedBreakpointInstance> Instances { get; private set; }

        /// <summary>
        /// A low-level runtime breakpoint.
        /// </summary>
        public DkmRuntimeInstructionBreakpoint Breakpoint { get; private set; }

        /// <summary>
        /// Null when the underlying runtime address is not a CLR address.
        /// </summary>
        public DkmClrInstructionAddress InstructionAddress { get { return Breakpoint.InstructionAddress as DkmClrInstructionAddress; } }

        public InstrumentedBreakpoint(DkmRuntimeInstructionBreakpoint breakpoint)
        {
            this.Breakpoint = breakpoint;
            this.Instances = new Dictionary<InstrumentedFrame, InstrumentedBreakpointInstance>();
        }

        /// <summary>
        /// Frames act as dictionary keys by reference, because InstrumentedFrame does not override
        /// equality. A second instance for the same frame object is refused with a log line and
        /// null, so callers must handle a null result.
        /// </summary>
        public InstrumentedBreakpointInstance CreateInstance(InstrumentedFrame frame, DkmStepper stepper, BreakpointKind kind, InstrumentedBreakpointFlags flags)
        {
            if (Instances.ContainsKey(frame))
            {
                DkmLog.Info("Warning: breakpoint instance [Method:{1}; Offset:{2}] already created for frame [Base:{0}; Method:{1}; Offset:{2}].",
                    Breakpoint.InstructionAddress.GetMethodData().MethodFullName, Breakpoint.InstructionAddress.GetILOffset(),
                    frame.FrameBase, frame.MethodData.MethodFullName, frame.ILOffset);
                return null;
            }

            var instance = new InstrumentedBreakpointInstance(this, frame, stepper, kind, flags);
            // The instance is recorded on the frame as well. Disposing the frame therefore
            // disposes this instance, and that in turn calls RemoveInstance on this owner.
            frame.AssociatedBreakpoints.Add(instance);
            Instances.Add(frame, instance);

            return instance;
        }

        /// <summary>
        /// Removes only the dictionary entry keyed by the instance's frame; the frame's
        /// AssociatedBreakpoints list is left as it is. Removing the same instance twice only
        /// writes a log line.
        /// </summary>
        public void RemoveInstance(InstrumentedBreakpointInstance breakpointInstance)
        {
            if (!Instances.ContainsKey(breakpointInstance.Frame))
            {
                DkmLog.Info("Warning: breakpoint instance [Method:{1}; Offset:{2}] for frame [Base:{0}; Method:{1}; Offset:{2}] was already removed.",
                    Breakpoint.InstructionAddress.GetMethodData().MethodFullName, Breakpoint.InstructionAddress.GetILOffset(),
                    breakpointInstance.Frame.FrameBase,
                    breakpointInstance.Frame.MethodData.MethodFullName, breakpointInstance.Frame.ILOffset);
                return;
            }

            Instances.Remove(breakpointInstance.Frame);
        }

        /// <summary>
        /// Returns null and logs when the frame has no instance. GetCurrentBreakpointInstance
        /// depends on this while it scans call-stack frames one by one.
        /// </summary>
        public InstrumentedBreakpointInstance GetInstance(InstrumentedFrame frame)
        {
            InstrumentedBreakpointInstance instance;

            if (!Instances.TryGetValue(frame, out instance))
            {
                DkmLog.Info("Warning: breakpoint instance [Method:{1}; Offset:{2}] for frame [Base:{0}; Method:{1}; Offset:{2}] does not exist.",
                    Breakpoint.InstructionAddress.GetMethodData().MethodFullName, Breakpoint.InstructionAddress.GetILOffset(),
                    frame.FrameBase, frame.MethodData.MethodFullName, frame.ILOffset);
                return null;
            }

            return instance;
        }
    }
}
