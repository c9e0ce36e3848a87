using System;

namespace PostSharp.Settings
{
    /// <summary>
    /// The performance-monitoring aspect that 034's Learning Hub control puts on its handlers, in no part (the settings
    /// library's <c>MainThreadPerformanceMonitorAspect</c> has no element suffix). Written from those uses:
    /// <see cref="ElementSuffixStartFromArgument"/> names the argument from which the monitored element's name takes its
    /// suffix. The weaver does not run on this extension: the mark changes nothing here.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Constructor )]
    public sealed class PerformanceMonitorAspectAttribute : Attribute
    {
        public int ElementSuffixStartFromArgument { get; set; } = -1;
    }
}
