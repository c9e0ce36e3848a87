using System;

namespace PostSharp.Patterns.Contracts
{
    /// <summary>
    /// Marks a parameter, field or property that must be neither <c>null</c> nor empty (a string or a collection).
    /// The check is added to the marked code by the weaver; unwoven code gets no check from this attribute.
    /// </summary>
    [AttributeUsage( AttributeTargets.Parameter | AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.ReturnValue )]
    public sealed class NotEmptyAttribute : Attribute
    {
    }
}
