/*
 * A metadata declaration that holds a collection of type definitions.
 */
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    public interface ITypeContainer : IMetadataDeclaration
    {
        TypeDefDeclarationCollection Types { get; }

    }
}
