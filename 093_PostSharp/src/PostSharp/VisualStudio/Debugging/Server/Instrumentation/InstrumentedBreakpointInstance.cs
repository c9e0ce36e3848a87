/*
 * Ties one breakpoint to one frame with a kind such as exit, target or binding. Dispose removes
 * the instance from its breakpoint, which may disable the runtime breakpoint. The finalizer path
 * only marks the instance disposed.
 */
using System;

namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    internal sealed class InstrumentedBreakpointInstance : IDisposable
    {
        public InstrumentedBreakpointInstance(InstrumentedBreakpoint breakpoint, InstrumentedFrame frame,
            BreakpointKind kind)
        {
            this.Breakpoint = breakpoint;
            this.Kind = kind;
            this.Frame = frame;
        }

        public bool Disposed { get; private set; }
        public InstrumentedBreakpoint Breakpoint { get; }
        public BreakpointKind Kind { get; }
        public InstrumentedFrame Frame { get; }

        ~InstrumentedBreakpointInstance()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposed is set on both paths, so it becomes true even when the object is finalized.
        /// </summary>
        private void Dispose(bool disposing)
        {
            this.Disposed = true;
            if (disposing)
            {
                this.Breakpoint.RemoveInstance(this);
            }
        }

        public override string ToString()
        {
            return $"[Breakpoint={this.Breakpoint}; Frame={this.Frame}]";
        }
    }
}
