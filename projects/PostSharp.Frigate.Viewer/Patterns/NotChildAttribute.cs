using System;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Marks a field of an aggregatable class that holds no child (no part holds this attribute; the viewer's
    /// navigation controller uses it on a plain field). A marker for the aggregation aspect, which is not woven here.
    /// </summary>
    [AttributeUsage( AttributeTargets.Field | AttributeTargets.Property )]
    public sealed class NotChildAttribute : Attribute
    {
    }
}
