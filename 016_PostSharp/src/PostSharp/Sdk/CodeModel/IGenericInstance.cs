using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Base interface for <see cref="GenericType"/> and <see cref="GenericMethod"/>,
    /// i.e. generic type and generic method instances.
    /// </summary>
    public interface IGenericInstance : IGeneric
    {
        /// <summary>
        /// Gets a <see cref="ITypeSignature"/> given its ordinal in the generic argument collection.
        /// </summary>
        /// <param name="ordinal">Ordinal of the argument to return.</param>
        ITypeSignature GetGenericArgument( int ordinal );

        /// <summary>
        /// Gets the number of arguments in the generic argument collection of the <see cref="IGenericInstance"/>.
        /// </summary>
        int GenericArgumentCount { get; }

        /// <summary>
        /// Gets the generic arguments, as a collection.
        /// </summary>
        IList<ITypeSignature> GetGenericArguments();
    }
}
