using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary.Metadata
{
    /// <summary>
    /// The module writer maps declarations that it holds through their interfaces (a type, a method, a resolution scope,
    /// the implementation of a resource): each of them is a <see cref="MetadataDeclaration"/> of the code model.
    /// </summary>
    internal static class MetadataDeclarationMappingExtensions
    {
        public static void MapDeclaration( this MetadataDeclarationMapping mapping, IMetadataDeclaration declaration, out MetadataToken token, out bool created )
            => mapping.MapDeclaration( (MetadataDeclaration) declaration, out token, out created );
    }
}
