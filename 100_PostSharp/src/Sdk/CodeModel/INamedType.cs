/*
 * A named type that exposes its nested types, its type identifier and a projected type reference.
 */
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    public interface INamedType : IType
    {
        INamedTypeCollection NestedTypes { get; }

        TypeIdentifier TypeIdentifier { get; }

        TypeRefDeclaration ProjectedType { get; }



    }
}
