using System;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Marks the method that the aggregation aspect calls when the parent of the object changes, as the multicast
    /// method page of the logging dialog uses it. In no part; the weaver does not run on this extension, so the page's
    /// constructor, which gives the page its options, calls the method itself.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method )]
    public sealed class OnParentChangedAttribute : Attribute
    {
    }
}
