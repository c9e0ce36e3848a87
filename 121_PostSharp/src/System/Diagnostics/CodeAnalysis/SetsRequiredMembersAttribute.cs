using System.Diagnostics.CodeAnalysis;

namespace System.Diagnostics.CodeAnalysis;

// Backport polyfill: SetsRequiredMembersAttribute is a .NET 7 feature used by the compiler
// for required members.
[AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
[ExcludeFromCodeCoverage]
internal sealed class SetsRequiredMembersAttribute : Attribute
{
    public SetsRequiredMembersAttribute() { }
}
