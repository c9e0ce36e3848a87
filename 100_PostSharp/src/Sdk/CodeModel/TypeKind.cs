/*
 * Classifies a type as default, delegate, struct, enum, array or other.
 */
namespace PostSharp.Sdk.CodeModel
{
    public enum TypeKind
    {
        Default,
        Delegate,
        Struct,
        Enum,
        Array,
        Other
    }
}
