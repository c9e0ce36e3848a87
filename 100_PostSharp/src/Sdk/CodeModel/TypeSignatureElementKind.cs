/*
 * Identifies the node kind of a type signature element, such as definitions, references, generic
 * instances, arrays, pointers and modifiers.
 */
namespace PostSharp.Sdk.CodeModel
{
    public enum TypeSignatureElementKind
    {
        GenericParameter,
        TypeDef,
        TypeRef,
        TypeSpec,
        Array,
        Boxed,
        CustomModifier,
        GenericInstance,
        GenericParameterReference,
        Intrinsic,
        MethodPointer,
        Pinned,
        Pointer
    }

}
