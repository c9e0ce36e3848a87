using System;

namespace PostSharp.VisualStudio.Utils
{
    /// <summary>
    /// Marks a method whose result the weaver would keep after its first call (the version resolver's scan of the
    /// solution's projects). In no part; the weaver does not run on this extension, so the method computes its result
    /// on each call: the same result, found again.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method )]
    internal sealed class MemoizeAttribute : Attribute
    {
    }
}
