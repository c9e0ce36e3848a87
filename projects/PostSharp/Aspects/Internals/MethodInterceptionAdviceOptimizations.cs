using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// What the weaver may leave out of the code that calls an OnInvoke advice.
    /// </summary>
    [Flags]
    public enum MethodInterceptionAdviceOptimizations
    {
        None = 0,
        IgnoreGetMethod = 1 << 0,
        IgnoreEventArgs = 1 << 1,
        NonOverridden = 1 << 2,
        Inline = 1 << 3,
        LoadOriginalArguments = 1 << 4,
        LoadOriginalMethod = 1 << 5,
        All = IgnoreGetMethod | IgnoreEventArgs | NonOverridden | Inline | LoadOriginalArguments | LoadOriginalMethod
    }
}
