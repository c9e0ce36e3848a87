using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// An element of an assembly declaration hierarchy, obeying to parent/children relationships.
    /// </summary>
    public interface IMetadataDeclaration : IDeclaration, IElement, IModuleElement, ITaggable
    {
        IType ParentType { get; }

        IMember ParentMember { get; }



        TokenType GetTokenType();


        MetadataToken MetadataToken { get; }




        /// <summary>
        /// Both System.Type arrays supply generic arguments for binding. ApplyGenericMap in options
        /// asks for generic maps to be applied.
        /// </summary>
        object GetReflectionObject( System.Type[] genericTypeArguments, System.Type[] genericMethodArguments, BindingOptions options );



        CustomAttributeDeclarationCollection CustomAttributes { get; }
    }
}
