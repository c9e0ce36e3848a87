namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// What the debugger does when the user steps over or into a call that goes through an aspect.
    /// </summary>
    public enum DebuggerStepOverAspectBehavior
    {
        Default,
        StepOver,
        ForceStepOver,
        StepOut,
        RunToTarget
    }
}
