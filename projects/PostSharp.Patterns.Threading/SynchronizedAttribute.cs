using System;
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Gives a class the synchronized threading model (one thread at a time). The weaver applies the behaviour to the
    /// marked code; unwoven code gets nothing from this attribute.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, Inherited = true )]
    public sealed class SynchronizedAttribute : MulticastAttribute
    {
    }
}
