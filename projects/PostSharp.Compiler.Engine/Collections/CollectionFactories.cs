using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// Creates the collections that back the code model's element collections.
    /// </summary>
    public interface ICollectionFactory<T>
    {
        ICollection<T> CreateCollection();

        ICollection<T> CreateCollection( int capacity );

        void EnsureCapacity( ICollection<T> collection, int capacity );
    }

    /// <summary>
    /// Creates dictionaries.
    /// </summary>
    public interface IDictionaryFactory<TKey, TValue>
    {
        IDictionary<TKey, TValue> CreateDictionary();

        IDictionary<TKey, TValue> CreateDictionary( int capacity );

        void EnsureCapacity( IDictionary<TKey, TValue> dictionary, int capacity );
    }

    /// <summary>
    /// An object that has a name.
    /// </summary>
    public interface INamed
    {
        string Name { get; }
    }

    /// <summary>
    /// A collection that is also indexed by a key.
    /// </summary>
    public interface IIndex<TKey, TValue> : ICollection<TValue>
    {
        TValue GetFirstValueByKey( TKey key );

        bool TryGetFirstValueByKey( TKey key, out TValue value );

        IEnumerable<TValue> GetValuesByKey( TKey key );

        /// <summary>Removes an item filed under a key it no longer has (after a rename or a move).</summary>
        bool Remove( TValue item, TKey oldKey );
    }
}
