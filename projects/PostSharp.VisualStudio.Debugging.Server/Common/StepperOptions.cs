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
        DisableDebuggerExtensions = 2
    }
}
