using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// Implements behavior of a collection of <see cref="INamedType"/>s.
    /// </summary>
    public interface INamedTypeCollection : IEnumerable<INamedType>
    {
        /// <summary>
        /// Gets a type by its name.
        /// </summary>
        /// <param name="name">Name of the type.</param>
        /// <returns>A type having the requested name, or <b>null</b> if the type cannot be found.</returns>
        INamedType GetByName(string name);
    }
}
