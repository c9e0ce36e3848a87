namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents a declaration that can be removed from its parent.
    /// </summary>
    public interface IRemovable : IMetadataDeclaration
    {
        /// <summary>
        /// Removes the current declaration.
        /// </summary>
        void Remove();
    }
}
