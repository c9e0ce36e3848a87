using System;
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Gives a class the actor threading model (its methods run one after another on the actor's dispatcher). The weaver applies the behaviour to the
    /// marked code; unwoven code gets nothing from this attribute.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, Inherited = true )]
    public sealed class ActorAttribute : MulticastAttribute
    {
    }
}
