/*
 * Declares an internal sealed attribute, tagged EmbeddedAttribute, whose only member is a
 * parameterless constructor.
 */
namespace System.Runtime.CompilerServices
{
    [global::Microsoft.CodeAnalysis.EmbeddedAttribute()]
    internal sealed partial class IsReadOnlyAttribute : global::System.Attribute
    {
        public IsReadOnlyAttribute()
        {
        }
    }
}
