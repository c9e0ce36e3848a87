using System;

namespace PostSharp.VisualStudio.Services.Configuration
{
    /// <summary>
    /// Marks a property of an option class (095's debugger and metrics options) as one of its stored values. In no
    /// part; written from those uses as a plain mark: the options' storage (written beside <c>Options</c>) reads and
    /// writes every public property of an option class.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property )]
    internal sealed class AggregatedPropertyAttribute : Attribute
    {
    }
}
