using Microsoft.VisualStudio.Debugger.Stepping;

namespace PostSharp.VisualStudio.Debugging.Server
{
    /// <summary>
    /// Ties one frame to a shared breakpoint. Disposing detaches it from its owner so the owner
    /// stops matching that frame.
    /// </summary>
    sealed class InstrumentedBreakpointInstance : System.IDisposable
    {
        /// <summary>
        /// Parent breakpoint.
        /// </summary>
        public InstrumentedBreakpoint Owner { get; private set; }

        /// <summary>
        /// DkmStepper associated with this breakpoint instance.
        /// </summary>
        public DkmStepper Stepper { get; private set; }

        public BreakpointKind Kind { get; private set; }

        public InstrumentedBreakpointFlags Flags { get; private set; }

        /// <summary>
        /// Stack frame that this instance belongs to.
        /// </summary>
        public InstrumentedFrame Frame { get; private set; }

        /// <summary>
        /// Set to <c>true</c> if this breakpoint caused the stepper to stop.
        /// Used to decide whether the steppers on remaining active frames should be continued.
        /// </summary>
        public bool WasHit
        {
            get;
            set;
        }

        public InstrumentedBreakpointInstance(InstrumentedBreakpoint owner, InstrumentedFrame frame, DkmStepper stepper, BreakpointKind kind, InstrumentedBreakpointFlags flags)
        {
            Owner = owner;
            Stepper = stepper;
            Kind = kind;
            Flags = flags;
            Frame = frame;
        }

        /// <summary>
        /// The finalizer passes false and so never touches the owner, whose dictionary may already
        /// be collected or in use on another thread.
        /// </summary>
        ~InstrumentedBreakpointInstance()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Runs only on explicit disposal; the owner logs instead of failing if the
                // instance was already removed.
                Owner.RemoveInstance(this);
            }
        }
    }
}
