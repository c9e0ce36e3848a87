using System;

namespace PostSharp.Patterns.Contracts
{
    /// <summary>
    /// Marks a collection parameter, field or property whose items must not be <c>null</c>. The check is added to
    /// the marked code by the weaver; unwoven code gets no check from this attribute. Declared in no part: written
    /// from its callers (the IDE extension's dialogs), beside <see cref="RequiredAttribute"/>.
    /// </summary>
    [AttributeUsage( AttributeTargets.Parameter | AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.ReturnValue )]
    public sealed class ItemRequiredAttribute : Attribute
    {
    }
}
