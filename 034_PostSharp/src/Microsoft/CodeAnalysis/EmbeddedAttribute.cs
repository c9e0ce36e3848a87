/*
 * Defines an internal sealed marker attribute with no data, and it is applied to its own
 * declaration as well.
 */
namespace Microsoft.CodeAnalysis
{
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    [global::Microsoft.CodeAnalysis.Embedded]
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}
