using System;
using System.Collections.Generic;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// Base class of collections of named elements.
    /// </summary>
    /// <typeparam name="T">Type of collection elements.</typeparam>
    public abstract class NamedElementCollection<T> : ElementCollection<T>
        where T : Element, INamed
    {
        /// <summary>
        /// Initializes a new instance of the NamedElementCollection class.
        /// </summary>
        internal NamedElementCollection(Element parent, string role) : base(parent, role)
        {
        }

        /// <summary>
        /// Provides access to standard functionalities of a collection of
        /// named elements.
        /// </summary>
        protected IIndex<string, T> Implementation
        {
            // The factory must produce an IIndex<string, T> for this cast to succeed. The value is
            // null when no collection was ever allocated.
            get { return (IIndex<string, T>) this.GetLoadedItems(); }
        }

        /// <summary>
        /// Removes an item from the index under its old name and adds it
        /// again under its current name.
        /// </summary>
        internal void Reindex(T item, string oldKey)
        {
            // The item's name has already changed, so it must be removed under the key it was
            // indexed with. The re-add goes through the index directly, which bypasses
            // OnItemAdding and leaves the parent unchanged.
            this.Implementation.Remove(item, oldKey);
            ((ICollection<T>) this.Implementation).Add(item);
        }
    }
}
