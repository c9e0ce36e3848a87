using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// Helpers that append copies of the given items instead of the items themselves.
    /// </summary>
    public static class ElementCollectionExtensions
    {
        /// <summary>
        /// Clones a list of elements and adds it to a collection.
        /// </summary>
        /// <typeparam name="T">Type of element.</typeparam>
        /// <param name="collection">Collection to which elements must be added.</param>
        /// <param name="items">Collection of elements to be added to <paramref name="collection"/>.</param>
        /// <param name="targetModule">Module to which elements must be cloned.</param>
        public static void AddRangeClonedTranslated<T>(this ElementCollection<T> collection, ICollection<T> items, ModuleDeclaration targetModule)
            where T : Element, ICloneableModuleElement
        {
            Debug.Assert(collection != null);

            if (items.Count > 0)
            {
                // Room for the existing items plus all incoming ones is reserved once, so the adds
                // below do not grow the storage step by step. Empty input skips this and leaves
                // the collection unchanged.
                collection.EnsureCapacity(items.Count + collection.Count);

                foreach (T item in items)
                {
                    // Each clone is created for targetModule. The cast requires Clone to return a
                    // T; any other type throws InvalidCastException.
                    collection.Add((T)item.Clone(targetModule));
                }
            }
        }

        /// <summary>
        /// Clones a list of elements and adds it to a collection.
        /// </summary>
        /// <typeparam name="T">Type of element.</typeparam>
        /// <param name="collection">Collection to which elements must be added.</param>
        /// <param name="items">Collection of elements to be added to <paramref name="collection"/>.</param>
        public static void AddRangeCloned<T>(this ElementCollection<T> collection, ICollection<T> items)
            where T : Element, ICloneable
        {
            Debug.Assert(collection != null);

            if (items.Count > 0)
            {
                collection.EnsureCapacity(items.Count + collection.Count);

                foreach (T item in items)
                {
                    // The cast requires ICloneable.Clone to return a T; any other type throws
                    // InvalidCastException.
                    collection.Add((T)item.Clone());
                }
            }
        }
    }
}
