using System.Diagnostics.CodeAnalysis;

namespace System.Diagnostics.CodeAnalysis;

// Backport polyfill: MaybeNullWhenAttribute is a .NET Core 3.0+ feature.
[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
[ExcludeFromCodeCoverage]
internal sealed class MaybeNullWhenAttribute : Attribute
{
    public MaybeNullWhenAttribute(bool returnValue) => ReturnValue = returnValue;
    public bool ReturnValue { get; }
}
