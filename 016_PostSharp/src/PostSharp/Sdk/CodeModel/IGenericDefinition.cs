using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Base interface for <see cref="IGenericTypeDefinition"/> and <see cref="IGenericMethodDefinition"/>,
    /// i.e. generic type and generic method declarations.
    /// </summary>
    public interface IGenericDefinition : IGeneric, IMetadataDeclaration
    {
        /// <summary>
        /// Gets a <see cref="GenericParameterMethodSignature"/> or a <see cref="GenericParameterTypeSignature"/>
        /// given its ordinal in the parameter collection.
        /// </summary>
        /// <param name="ordinal">Ordinal of the parameter to return.</param>
        IGenericParameter GetGenericParameter( int ordinal );

        /// <summary>
        /// Gets the number of parameters in the the generic parameter collection of the <see cref="IGenericDefinition"/>.
        /// </summary>
        int GenericParameterCount { get; }
    }
}
