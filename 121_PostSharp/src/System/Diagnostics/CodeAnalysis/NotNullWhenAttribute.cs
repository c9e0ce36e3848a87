using System.Diagnostics.CodeAnalysis;

namespace System.Diagnostics.CodeAnalysis;

// Backport polyfill: NotNullWhenAttribute is a .NET Core 3.0+ feature.
[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
[ExcludeFromCodeCoverage]
internal sealed class NotNullWhenAttribute : Attribute
{
    public NotNullWhenAttribute(bool returnValue) => ReturnValue = returnValue;
    public bool ReturnValue { get; }
}
