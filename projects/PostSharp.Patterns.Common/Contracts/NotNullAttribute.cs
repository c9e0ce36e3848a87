using System;

namespace PostSharp.Patterns.Contracts
{
    /// <summary>
    /// Marks a parameter, field or property that must not be <c>null</c>. The check is added
    /// to the marked code by the weaver; unwoven code gets no check from this attribute.
    /// </summary>
    [AttributeUsage( AttributeTargets.Parameter | AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.ReturnValue )]
    public sealed class NotNullAttribute : Attribute
    {
    }
}
