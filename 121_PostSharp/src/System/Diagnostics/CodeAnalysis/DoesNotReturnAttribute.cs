using System.Diagnostics.CodeAnalysis;

namespace System.Diagnostics.CodeAnalysis;

// Backport polyfill: DoesNotReturnAttribute is a .NET Core 3.0+ feature.
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
[ExcludeFromCodeCoverage]
internal sealed class DoesNotReturnAttribute : Attribute
{
}
