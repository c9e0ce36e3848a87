using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Put on a location interception advice method: the weaver analyses the body of its overrides to leave out what they don't use.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
    public sealed class RequiresLocationInterceptionAdviceAnalysisAttribute : RequiresAdviceAnalysisAttribute
    {
    }
}
