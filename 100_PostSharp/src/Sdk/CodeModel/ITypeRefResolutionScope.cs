using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Elements that can contain <see cref="TypeRefDeclaration"/>.
    /// </summary>
    public interface ITypeRefResolutionScope : IMetadataDeclaration
    {
        /// <summary>
        /// The collection of TypeRef declarations whose resolution scope is this element.
        /// </summary>
        TypeRefDeclarationCollection TypeRefs { get; }


    }
}
