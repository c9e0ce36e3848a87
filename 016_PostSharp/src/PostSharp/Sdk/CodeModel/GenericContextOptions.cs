using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Options for resolving <see cref="GenericMap"/> in method <see cref="IGeneric.GetGenericContext"/>.
    /// </summary>
    [Flags]
    public enum GenericContextOptions
    {
        /// <summary>
        /// No option.
        /// </summary>
        None = 0,

        /// <summary>
        /// The values of the <see cref="GenericMap"/> should be <see cref="GenericParameter"/> declaration
        /// rather than <see cref="GenericParameterTypeSignature"/> or <see cref="GenericParameterMethodSignature"/>.
        /// </summary>
        ResolveGenericParameterDefinitions = 0x01,
    }
}
