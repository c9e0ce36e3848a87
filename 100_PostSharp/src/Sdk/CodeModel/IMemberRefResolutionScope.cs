/*
 * A metadata declaration that scopes field and method references, with one collection for each.
 */
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    public interface IMemberRefResolutionScope : IMetadataDeclaration, IGeneric
    {
        FieldRefDeclarationCollection FieldRefs { get; }

        MethodRefDeclarationCollection MethodRefs { get; }
    }
}
