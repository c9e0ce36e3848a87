using System.Diagnostics.CodeAnalysis;

namespace System.Runtime.CompilerServices;

// Backport polyfill: ModuleInitializerAttribute is a .NET 5 / .NET Standard 2.1+ feature.
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
[ExcludeFromCodeCoverage]
internal sealed class ModuleInitializerAttribute : Attribute
{
    public ModuleInitializerAttribute() { }
}
