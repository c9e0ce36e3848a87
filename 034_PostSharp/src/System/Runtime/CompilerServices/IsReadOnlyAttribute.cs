/*
 * Defines an internal sealed marker attribute, with only a parameterless constructor, that is
 * itself tagged with the Embedded attribute.
 */
namespace System.Runtime.CompilerServices
{
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    [global::Microsoft.CodeAnalysis.Embedded]
    internal sealed class IsReadOnlyAttribute : global::System.Attribute
    {
        public IsReadOnlyAttribute()
        {
        }
    }
}
