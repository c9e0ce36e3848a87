using PostSharp.Extensibility;
using PostSharp.Reflection;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// Implements a strongly-typed collection of <see cref="IMethod"/>s.
    /// </summary>
    public interface IMethodCollection : IEnumerable<IMethod>
    {
        /// <summary>
        /// Gets the parent of the current collection.
        /// </summary>
        IMetadataDeclaration Parent { get; }

        /// <summary>
        /// Finds the method of the current collection or the ones referenced by the current collection
        /// that possess the specified name and signature.
        /// </summary>
        /// <param name="name">Name of the method.</param>
        /// <param name="signature">Signature of the method.</param>
        /// <param name="bindingOptions">Options of the search.</param>
        /// <returns>A method whose name matches <paramref name="name"/> and whose signature matches <paramref name="signature"/>.</returns>
        IMethod GetMethod( string name, IMethodSignature signature, BindingOptions bindingOptions  = BindingOptions.Default);

        /// <summary>
        /// Gets all methods of the collection that have the specified name.
        /// </summary>
        /// <param name="name">Name of the method.</param>
        /// <returns>A list of methods that have the specified name.</returns>
        IEnumerable<IMethod> GetByName( string name );
    }

    /// <summary>
    /// Internal extension for lookups that need every match rather than the single method GetMethod
    /// returns.
    /// </summary>
    internal interface IMethodCollectionInternal : IMethodCollection
    {
        /// <summary>
        /// Returns all methods that match the name and signature under the given options, so
        /// callers can tell zero, one or several matches apart.
        /// </summary>
        IList<IMethod> GetMatchingMethods(string name, IMethodSignature signature, BindingOptions bindingOptions );
    }
}
