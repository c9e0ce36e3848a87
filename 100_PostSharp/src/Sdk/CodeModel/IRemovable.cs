/*
 * A metadata declaration that can remove itself by calling Remove.
 */
namespace PostSharp.Sdk.CodeModel
{
    public interface IRemovable : IMetadataDeclaration
    {
        void Remove();
    }
}
