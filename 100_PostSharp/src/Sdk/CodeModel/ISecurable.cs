/*
 * A metadata declaration that carries a collection of permission sets.
 */
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    public interface ISecurable : IMetadataDeclaration
    {
        PermissionSetDeclarationCollection PermissionSets { get; }
    }
}
