using System.Diagnostics.CodeAnalysis;

namespace System.Runtime.CompilerServices;

// Backport polyfill: InterpolatedStringHandlerAttribute is a C# 10 / .NET 6 feature.
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
[ExcludeFromCodeCoverage]
internal sealed class InterpolatedStringHandlerAttribute : Attribute
{
    public InterpolatedStringHandlerAttribute() { }
}
