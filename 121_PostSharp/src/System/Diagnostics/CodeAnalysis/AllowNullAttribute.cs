using System.Diagnostics.CodeAnalysis;

namespace System.Diagnostics.CodeAnalysis;

// Backport polyfill: AllowNullAttribute is a .NET Core 3.0+ feature.
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false)]
[ExcludeFromCodeCoverage]
internal sealed class AllowNullAttribute : Attribute
{
}
