/*
 * Internal marker attribute with no data; EmbeddedAttribute tags it as assembly-embedded.
 */
namespace System.Runtime.CompilerServices
{
    [global::Microsoft.CodeAnalysis.EmbeddedAttribute()]
    internal sealed class IsReadOnlyAttribute : global::System.Attribute
    {
        public IsReadOnlyAttribute()
        {
        }
    }
}
