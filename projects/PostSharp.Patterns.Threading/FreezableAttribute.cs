using System;
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Gives a class the freezable threading model (read-only once frozen). The weaver applies the behaviour to the
    /// marked code; unwoven code gets nothing from this attribute.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, Inherited = true )]
    public sealed class FreezableAttribute : MulticastAttribute
    {
    }
}
