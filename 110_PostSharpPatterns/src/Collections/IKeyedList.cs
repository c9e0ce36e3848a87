using System.Collections.Generic;

namespace PostSharp.Patterns.Collections
{

    /// <summary>
    /// Represents a list whose items have an associated key allowing lookup operations.
    /// </summary>
    /// <typeparam name="TKey">Type of the keys.</typeparam>
    /// <typeparam name="TItem">Type of the items.</typeparam>
    public interface IKeyedList<TKey, TItem> : IList<TItem>
    {
        /// <summary>
        /// Determines whether the collection contains an element with a specified key.
        /// </summary>
        /// <param name="key">Key to locate in the list.</param>
        /// <returns><c>true</c> if the <paramref name="key"/> exists in the list, otherwise <c>false</c>.</returns>
        bool Contains( TKey key );

        /// <summary>
        /// Gets or sets the element with a specified key.
        /// </summary>
        /// <param name="key">Key of the item to set or get.</param>
        /// <returns>Item with the specified <paramref name="key"/>.</returns>
        TItem this[TKey key] { get; set; }
    }

}
