namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Valid ordinals for GetGenericParameter run from zero to GenericParameterCount minus one.
    /// </summary>
    public interface IGenericDefinition : IGeneric, IMetadataDeclaration
    {
        /// <summary>
        /// Gets a specified generic parameter.
        /// </summary>
        /// <param name="ordinal">Generic parameter ordinal.</param>
        /// <returns>A <see cref="IGenericParameter"/>.</returns>
        IGenericParameter GetGenericParameter( int ordinal );

        /// <summary>
        /// Gets the number of generic parameters in the current <see cref="IGenericDefinition"/>.
        /// </summary>
        int GenericParameterCount { get; }
    }
}
