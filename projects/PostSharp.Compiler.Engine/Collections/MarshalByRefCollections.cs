/*
 * Both collection types forward every member to an inner collection and derive from
 * MarshalByRefObject, so a call from another application domain reaches this instance through a
 * proxy and does not work on a copy. The list owns its own List<T>. The dictionary wraps whatever
 * IDictionary its constructor receives, and the parameterless constructor supplies a new
 * Dictionary. The debugger proxy copies any sequence into an array so the debugger can show its
 * items.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// A list that crosses application domains by reference (the configuration collections derive from it).
    /// </summary>
    [Serializable]
    public class MarshalByRefList<T> : MarshalByRefObject, IList<T>
    {
        /// <summary>
        /// This is the only storage, so ordering, duplicates and exceptions are those of
        /// List&lt;T&gt;, for instance ArgumentOutOfRangeException on an index outside 0..Count-1.
        /// </summary>
        private readonly List<T> items = new List<T>();

        public T this[ int index ]
        {
            get => this.items[index];
            set => this.items[index] = value;
        }

        public int Count => this.items.Count;

        public bool IsReadOnly => false;

        public void Add( T item ) => this.items.Add( item );

        /// <summary>
        /// Items are appended in the order the sequence yields them.
        /// </summary>
        public void AddRange( IEnumerable<T> collection ) => this.items.AddRange( collection );

        public void Insert( int index, T item ) => this.items.Insert( index, item );

        public bool Remove( T item ) => this.items.Remove( item );

        public void RemoveAt( int index ) => this.items.RemoveAt( index );

        public void Clear() => this.items.Clear();

        public bool Contains( T item ) => this.items.Contains( item );

        public int IndexOf( T item ) => this.items.IndexOf( item );

        public void CopyTo( T[] array, int arrayIndex ) => this.items.CopyTo( array, arrayIndex );

        /// <summary>
        /// Returns a new array, so later changes to the list do not show in it.
        /// </summary>
        public T[] ToArray() => this.items.ToArray();

        /// <summary>
        /// This is List&lt;T&gt;'s own enumerator, so changing the list during a foreach throws
        /// InvalidOperationException on the next step.
        /// </summary>
        public IEnumerator<T> GetEnumerator() => this.items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    /// <summary>
    /// A dictionary that crosses application domains by reference, over a dictionary given by the derived class.
    /// </summary>
    [Serializable]
    public class MarshalByRefDictionary<TKey, TValue> : MarshalByRefObject, IDictionary<TKey, TValue>
    {
        /// <summary>
        /// The reference is kept as given and not copied, so changes made through it or through
        /// this wrapper are visible to both.
        /// </summary>
        private readonly IDictionary<TKey, TValue> implementation;

        public MarshalByRefDictionary() : this( new Dictionary<TKey, TValue>() )
        {
        }

        public MarshalByRefDictionary( IDictionary<TKey, TValue> implementation )
        {
            this.implementation = implementation;
        }

        public TValue this[ TKey key ]
        {
            // With the default Dictionary, a missing key throws KeyNotFoundException; TryGetValue
            // tests for a key without throwing.
            get => this.implementation[key];
            set => this.implementation[key] = value;
        }

        public ICollection<TKey> Keys => this.implementation.Keys;

        public ICollection<TValue> Values => this.implementation.Values;

        public int Count => this.implementation.Count;

        public bool IsReadOnly => false;

        public void Add( TKey key, TValue value ) => this.implementation.Add( key, value );

        public void Add( KeyValuePair<TKey, TValue> item ) => this.implementation.Add( item );

        public bool ContainsKey( TKey key ) => this.implementation.ContainsKey( key );

        public bool Contains( KeyValuePair<TKey, TValue> item ) => this.implementation.Contains( item );

        public bool Remove( TKey key ) => this.implementation.Remove( key );

        public bool Remove( KeyValuePair<TKey, TValue> item ) => this.implementation.Remove( item );

        public bool TryGetValue( TKey key, out TValue value ) => this.implementation.TryGetValue( key, out value );

        public void Clear() => this.implementation.Clear();

        public void CopyTo( KeyValuePair<TKey, TValue>[] array, int arrayIndex ) => this.implementation.CopyTo( array, arrayIndex );

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => this.implementation.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    /// <summary>
    /// Shows the items of a collection in the debugger.
    /// </summary>
    internal sealed class CollectionDebuggerTypeProxy<T>
    {
        private readonly IEnumerable<T> collection;

        public CollectionDebuggerTypeProxy( IEnumerable<T> collection )
        {
            this.collection = collection;
        }

        /// <summary>
        /// RootHidden shows the array's elements directly under the object, with no Items node, and
        /// the sequence is copied again each time the debugger evaluates it.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable( System.Diagnostics.DebuggerBrowsableState.RootHidden )]
        public T[] Items => new List<T>( this.collection ).ToArray();
    }
}
