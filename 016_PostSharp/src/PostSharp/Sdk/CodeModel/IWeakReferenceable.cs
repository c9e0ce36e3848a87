namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents a declaration that can be referenced weakly.
    /// </summary>
    public interface IWeakReferenceable : IMetadataDeclaration
    {
        /// <summary>
        /// Gets or sets whether the declaration is weakly referenced.
        /// </summary>
        bool IsWeaklyReferenced { get; set; }
    }
}
