/*
 * Maps each key to a list of values kept in insertion order, with one Header per key in an inner
 * dictionary that the overridable InternalCreateDictionary builds and InternalTryGetValue reads. A
 * separate counter holds the total number of values across all keys, and Add, Remove, RemoveAll
 * and Clear keep it in step. Add creates a key's header with its first value, and Remove drops the
 * key when its last value goes, so the keys listed are those that hold values. Enumeration
 * flattens the headers into one key–value pair per stored value, duplicates included.
 */
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// Dictionary in which a key maps to several values.
    /// </summary>
    public class MultiDictionary<TKey, TValue> : ICollection<KeyValuePair<TKey, TValue>>
    {
        /// <summary>
        /// The values stored under one key.
        /// </summary>
        internal sealed class Header
        {
            /// <summary>
            /// Duplicates are allowed, so the same value can be stored twice under one key.
            /// </summary>
            public readonly List<TValue> Items = new List<TValue>( 2 );
        }

        private readonly IEqualityComparer<TKey> comparer;
        /// <summary>
        /// Counts values, not keys. For example, adding ("a",1), ("a",2) and ("b",3) gives Count 3,
        /// while Keys.Count is 2.
        /// </summary>
        private int count;

        public MultiDictionary() : this( 0, null )
        {
        }

        public MultiDictionary( int capacity ) : this( capacity, null )
        {
        }

        public MultiDictionary( int capacity, IEqualityComparer<TKey> comparer )
        {
            // A null comparer falls back to the key type's default equality.
            this.comparer = comparer ?? EqualityComparer<TKey>.Default;
            // This is a virtual call inside the constructor, so an override runs before a derived
            // constructor's body. The comparer is assigned first, so an override can read it.
            this.Implementation = this.InternalCreateDictionary( capacity );
        }

        internal IDictionary<TKey, Header> Implementation { get; }

        internal virtual IDictionary<TKey, Header> InternalCreateDictionary( int capacity )
        {
            return new Dictionary<TKey, Header>( capacity, this.comparer );
        }

        internal virtual bool InternalTryGetValue( TKey key, out Header header )
        {
            return this.Implementation.TryGetValue( key, out header );
        }

        public void Add( TKey key, TValue value )
        {
            if ( !this.InternalTryGetValue( key, out Header header ) )
            {
                header = new Header();
                this.Implementation.Add( key, header );
            }

            header.Items.Add( value );
            this.count++;
        }

        public void AddRange( TKey key, IEnumerable<TValue> values )
        {
            foreach ( TValue value in values )
            {
                this.Add( key, value );
            }
        }

        public void AddRange( IEnumerable<KeyValuePair<TKey, TValue>> pairs )
        {
            foreach ( KeyValuePair<TKey, TValue> pair in pairs )
            {
                this.Add( pair.Key, pair.Value );
            }
        }

        public void Add( KeyValuePair<TKey, TValue> item ) => this.Add( item.Key, item.Value );

        public bool ContainsKey( TKey key ) => this.InternalTryGetValue( key, out _ );

        public ICollection<TKey> Keys => this.Implementation.Keys;

        public IEnumerable<TValue> this[ TKey key ] => this.GetArrayByKey( key );

        /// <summary>
        /// An unknown key gives 0 instead of throwing.
        /// </summary>
        public int GetCountByKey( TKey key ) => this.InternalTryGetValue( key, out Header header ) ? header.Items.Count : 0;

        public TValue[] GetArrayByKey( TKey key )
        {
            // Returns a copy, so editing the array leaves the stored values unchanged, and an
            // unknown key gives an empty array. The indexer and the other by-key getters all go
            // through this method.
            return this.InternalTryGetValue( key, out Header header ) ? header.Items.ToArray() : new TValue[0];
        }

        public IEnumerable<TValue> GetValuesByKey( TKey key ) => this.GetArrayByKey( key );

        public IEnumerable<TValue> GetByKey( TKey key ) => this.GetArrayByKey( key );

        public IEnumerator<TValue> GetEnumeratorByKey( TKey key ) => ((IEnumerable<TValue>) this.GetArrayByKey( key )).GetEnumerator();

        public bool TryGetFirstValue( TKey key, out TValue value )
        {
            if ( this.InternalTryGetValue( key, out Header header ) && header.Items.Count > 0 )
            {
                value = header.Items[0];
                return true;
            }

            value = default;
            return false;
        }

        public bool Remove( TKey key, TValue value )
        {
            // List.Remove drops only the first equal value. With [x, x] under a key, one call
            // leaves [x], lowers count from 3 to 2 in a three-value dictionary, and keeps the key.
            if ( !this.InternalTryGetValue( key, out Header header ) || !header.Items.Remove( value ) )
            {
                return false;
            }

            this.count--;
            // Removing the empty header keeps ContainsKey and Keys limited to keys that still have
            // values.
            if ( header.Items.Count == 0 )
            {
                this.Implementation.Remove( key );
            }

            return true;
        }

        public bool Remove( KeyValuePair<TKey, TValue> item ) => this.Remove( item.Key, item.Value );

        public bool RemoveAll( TKey key )
        {
            if ( !this.InternalTryGetValue( key, out Header header ) )
            {
                return false;
            }

            // All of the key's values leave at once, so count drops by their number.
            this.count -= header.Items.Count;
            this.Implementation.Remove( key );
            return true;
        }

        public void Clear()
        {
            this.Implementation.Clear();
            this.count = 0;
        }

        public bool Contains( KeyValuePair<TKey, TValue> item )
        {
            return this.InternalTryGetValue( item.Key, out Header header ) && header.Items.Contains( item.Value );
        }

        public void CopyTo( KeyValuePair<TKey, TValue>[] array, int arrayIndex )
        {
            // Pairs are written in enumeration order from arrayIndex on. The array needs Count
            // free slots from there; otherwise the write past its end throws
            // IndexOutOfRangeException after the earlier slots are filled.
            foreach ( KeyValuePair<TKey, TValue> pair in this )
            {
                array[arrayIndex++] = pair;
            }
        }

        public int Count => this.count;

        public bool IsReadOnly => false;

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // This is a lazy iterator that runs only as it is enumerated. Keys come in the inner
            // dictionary's order, and each key's values come in insertion order.
            foreach ( KeyValuePair<TKey, Header> entry in this.Implementation )
            {
                foreach ( TValue value in entry.Value.Items )
                {
                    yield return new KeyValuePair<TKey, TValue>( entry.Key, value );
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
