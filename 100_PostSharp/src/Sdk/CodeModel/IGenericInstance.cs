using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Ordinals follow declaration order. For Dictionary&lt;int, string&gt;, ordinal 0 is int,
    /// ordinal 1 is string, and GenericArgumentCount is 2.
    /// </summary>
    public interface IGenericInstance : IGeneric
    {
        /// <summary>
        /// Gets a generic argument of the current <see cref="IGenericInstance"/>.
        /// </summary>
        /// <param name="ordinal">Generic parameter ordinal, from zero to <see cref="GenericArgumentCount"/> - 1.</param>
        /// <returns>A <see cref="ITypeSignature"/>.</returns>
        ITypeSignature GetGenericArgument( int ordinal );

        /// <summary>
        /// Gets the number of generic arguments in the current <see cref="IGenericInstance"/>.
        /// </summary>
        int GenericArgumentCount { get; }

        /// <summary>
        /// Gets the list of generic arguments in the current <see cref="IGenericInstance"/>.
        /// </summary>
        /// <returns></returns>
        IList<ITypeSignature> GetGenericArguments();
    }
}
