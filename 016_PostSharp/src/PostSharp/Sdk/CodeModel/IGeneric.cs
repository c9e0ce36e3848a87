namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents a type or method that that can be either a generic definition or
    /// a generic instance or a non-generic element.
    /// </summary>
    public interface IGeneric
    {
        /// <summary>
        /// Determines whether the current <see cref="IGeneric"/> contains generic arguments.
        /// </summary>
        bool ContainsGenericArguments();

        /// <summary>
        /// Gets a mapping that associates <see cref="GenericParameter"/> to 
        /// <see cref="GenericParameterTypeSignature"/>, or <see cref="IGeneric"/>
        /// associates <see cref="GenericParameterTypeSignature"/> to
        /// <see cref="ITypeSignature"/>.
        /// </summary>
        /// <param name="options">Resolution options.</param>
        GenericMap GetGenericContext( GenericContextOptions options = GenericContextOptions.None );

        /// <summary>
        /// Determines whether the current <see cref="IGeneric"/> is a generic definition.
        /// </summary>
        bool IsGenericDefinition { get; }

        /// <summary>
        /// Determines whether the current <see cref="IGeneric"/> is a generic instance.
        /// </summary>
        bool IsGenericInstance { get; }
    }
}
