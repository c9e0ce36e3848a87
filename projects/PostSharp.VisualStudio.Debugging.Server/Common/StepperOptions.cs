using System;

namespace PostSharp.VisualStudio.Debugging.Common
{
    /// <summary>
    /// The options the IDE gives the stepper service (<see cref="Messaging.CustomMessageCode.StepperOptionsChanged"/>).
    /// </summary>
    [Flags]
    public enum StepperOptions
    {
        None = 0,
        StepOverAspects = 1,
        DisableDebuggerExtensions = 2,

        /// <summary>
        /// The IDE shows the extension's trace (the IDE-side client sends it with the options; this stepper service
        /// takes the trace's switch from the trace manager's request instead).
        /// </summary>
        DebuggerTraceWindow = 4
    }
}
