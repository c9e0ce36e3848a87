using System;

namespace PostSharp.Patterns.Recording
{
    /// <summary>
    /// Excludes a field or an automatic property of a recordable class from recording.
    /// </summary>
    [AttributeUsage( AttributeTargets.Field | AttributeTargets.Property )]
    public sealed class NotRecordedAttribute : Attribute
    {
    }
}
