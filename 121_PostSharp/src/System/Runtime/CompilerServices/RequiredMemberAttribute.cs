using System.Diagnostics.CodeAnalysis;

namespace System.Runtime.CompilerServices;

// Backport polyfill: RequiredMemberAttribute is a C# 11 / .NET 7 feature, required by
// the compiler for `required` members.
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
[ExcludeFromCodeCoverage]
internal sealed class RequiredMemberAttribute : Attribute
{
    public RequiredMemberAttribute() { }
}
