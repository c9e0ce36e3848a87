using PostSharp.Extensibility;
using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// Exposes a strongly-typed collection of <see cref="IField"/>s.
    /// </summary>
    public interface IFieldCollection : IEnumerable<IField>
    {
        /// <summary>
        /// Finds the field of the current collection that have a supplied name and a supplied type
        /// </summary>
        /// <param name="name">Name of the field.</param>
        /// <param name="type">Type of the field.</param>
        /// <param name="bindingOptions">Options of the search.</param>
        /// <returns>A field whose name matches <paramref name="name"/> and whose type matches <paramref name="type"/>.</returns>
        IField GetField( String name, ITypeSignature type, BindingOptions bindingOptions = BindingOptions.Default );

        /// <summary>
        /// Gets the field of the collection that has the specified name.
        /// </summary>
        /// <param name="name">Name of the field.</param>
        /// <returns>The field that has the specified name.</returns>
        IField GetByName( string name );
    }
}
