/*
 * Implements a multimap that holds any number of values per key, plus a factory that builds
 * instances sharing one key comparer. Each key maps to a KeyEntry whose value list holds that
 * key's values. These entries sit in an inner dictionary that is created lazily, on the first
 * write or the first Capacity set. A running count of all values is kept apart from the entries
 * and adjusted by every add, merge and removal. Enumeration flattens the entries into key/value
 * pairs, and per-key getters return empty results instead of throwing for absent keys.
 */
using System.Collections.Generic;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// Builds MultiDictionary instances with this factory's comparer; Default leaves it null, which
    /// the backing Dictionary treats as the default equality comparer for K.
    /// </summary>
    public class MultiDictionaryFactory<K, V> : ICollectionFactory<KeyValuePair<K, V>>
    {
        public static readonly MultiDictionaryFactory<K, V> Default = new MultiDictionaryFactory<K, V>();

        protected IEqualityComparer<K> Comparer { get; private set; }

        MultiDictionaryFactory()
        { }

        public MultiDictionaryFactory(IEqualityComparer<K> comparer)
        {
            this.Comparer = comparer;
        }

        /// <summary>
        /// Both CreateCollection overloads go through this overridable hook, so a subclass can
        /// return a derived multimap.
        /// </summary>
        protected virtual MultiDictionary<K, V>CreateDictionaryImpl( int capacity )
        {
            return new MultiDictionary<K, V>( capacity, this.Comparer );
        }

        public ICollection<KeyValuePair<K, V>> CreateCollection()
        {
            return this.CreateDictionaryImpl( 0 );
        }

        public ICollection<KeyValuePair<K, V>> CreateCollection( int capacity )
        {
            return this.CreateDictionaryImpl( capacity );
        }

        /// <summary>
        /// The collection must be a MultiDictionary or the cast throws, and the new capacity only
        /// takes effect if that instance has not yet created its inner dictionary.
        /// </summary>
        public void EnsureCapacity(ICollection<KeyValuePair<K, V>> collection, int capacity)
        {
            ( (MultiDictionary<K,V>) collection ).Capacity = capacity;
        }
    }

    public class MultiDictionary<K, V> : IMultiDictionary<K, V>
    {
        /// <summary>
        /// Values are changed in place through this entry, so the inner dictionary never needs an
        /// entry written back after Add or Remove.
        /// </summary>
        internal class KeyEntry
        {
            public ValueList<V> Values;
        }

        /// <summary>
        /// Total number of values across all keys, kept in step by each mutator rather than summed
        /// from the entries.
        /// </summary>
        int count = 0;

        readonly IEqualityComparer<K> comparer;
        /// <summary>
        /// Initial size for the inner dictionary; stays 8 unless a constructor or the first
        /// Capacity set changes it before that dictionary exists.
        /// </summary>
        int capacity = 8;
        /// <summary>
        /// Null until the first Add, AddRange, Merge or Capacity set; each public member that reads
        /// it checks for null and answers as if empty.
        /// </summary>
        IDictionary<K, KeyEntry> dictionary;

        public MultiDictionary()
        {}

        public MultiDictionary(int capacity)
        {
            this.capacity = capacity;
        }

        public MultiDictionary(int capacity, IEqualityComparer<K> comparer) {
            this.capacity = capacity;
            this.comparer = comparer;
        }

        internal IDictionary<K, KeyEntry> GetEntries()
        {
            return this.dictionary;
        }
        
		/// <summary>
		/// Overridable factory for the inner dictionary; the default builds a Dictionary sized to
		/// capacity with this instance's comparer.
		/// </summary>
		virtual internal IDictionary<K,KeyEntry> CreateEntries( int capacity )
		{
			return new System.Collections.Generic.Dictionary< K,KeyEntry>(capacity, this.comparer);
		}

		/// <summary>
		/// Most key lookups go through this overridable method; Merge and ContainsKey query the
		/// inner dictionary directly.
		/// </summary>
		virtual internal bool TryGetEntry( K key, out KeyEntry value )
		{
			return this.dictionary.TryGetValue(key, out value);
		}

        /// <summary>
        /// Gets or sets the capacity (the minimal number of elements in the container). Setting this value
        /// to the number of elements we'll need may reduce memory managment overhead by avoiding many
        /// growings of the underlying buffer.
        /// </summary>
        public int Capacity
        {
			get
            {
                return this.capacity;
            }
            // Only a set made while the inner dictionary is null has effect: it records the value
            // and creates the dictionary at that size, and later sets are ignored.
            set
            {
                if ( this.dictionary == null )
                {
                    this.capacity = value;
                    this.dictionary = CreateEntries( value );
                }
            }
        }

        public void Add( K key, V value )
        {
            if ( this.dictionary == null )
                this.dictionary = this.CreateEntries( this.capacity );
            KeyEntry collectionItem;
            // A missing key gets a new empty entry first, so the value list exists before the
            // value is appended.
            if ( !this.TryGetEntry(key, out collectionItem) )
            {
                collectionItem = new KeyEntry();
                this.dictionary.Add( key, collectionItem );
            }
            collectionItem.Values.Add( value );
            this.count++;
        }

        public void AddRange( ICollection<KeyValuePair<K,V>> values )
        {
            ExceptionHelper.AssertArgumentNotNull( values, "values" );
            
            // Presizing only applies while the inner dictionary is null, e.g. an empty multimap
            // receiving 4 pairs creates it with capacity 4, a figure that counts values, not
            // distinct keys.
            this.Capacity = this.count + values.Count;

            foreach ( KeyValuePair<K,V> pair in values )
                this.Add( pair );
        }

        public void AddRange(K key, V[] values) {
            ExceptionHelper.AssertArgumentNotNull( key, "key" );
            ExceptionHelper.AssertArgumentNotNull( values, "values" );

            if ( this.dictionary == null )
                this.dictionary = this.CreateEntries( this.capacity );
            KeyEntry collectionItem;
            if ( !this.TryGetEntry(key, out collectionItem) )
            {
                collectionItem = new KeyEntry();
                this.dictionary.Add( key, collectionItem );
            }
            collectionItem.Values.AddRange( values );
            // Count grows by the whole array length in one step.
            this.count += values.Length;
        }


        public void Merge( MultiDictionary<K,V> values )
        {
            ExceptionHelper.AssertArgumentNotNull( values, "values" );

            // Besides presizing, this ensures the inner dictionary exists, since the setter
            // creates it when null; the direct TryGetValue below depends on that.
            this.Capacity = this.count + values.count;

            // A source that never created its dictionary has a count of 0, so returning here
            // leaves this count unchanged.
            if ( values.dictionary == null )
                return;

            foreach ( KeyValuePair<K,KeyEntry> pair in values.dictionary )
            {
                KeyEntry collectionItem;
                if ( this.dictionary.TryGetValue( pair.Key, out collectionItem ) )
                {
                    // Appends the source key's whole list to the existing entry.
                    collectionItem.Values.Add( pair.Value.Values );
                }
                else
                {
                    // A key new to this multimap gets an entry holding the result of Clone() on
                    // the source's list, not the source's list object itself.
                    this.dictionary.Add( pair.Key, new KeyEntry() {
                        Values = pair.Value.Values.Clone()
                    } );
                }
            }

            // Count is added once for all merged values, e.g. 2 existing plus 5 merged gives 7.
            this.count += values.count;
        }

        public bool ContainsKey( K key )
        {
            if ( this.dictionary == null)
                return false;
            return this.dictionary.ContainsKey( key );
        }

        public ICollection<K> Keys
        {
            get
            {
                if ( this.dictionary == null )
                    return EmptyCollection<K>.GetInstance();

                return this.dictionary.Keys;
            }
        }

        public IEnumerable<V> this[ K key ]
        {
            get
            {
                // An absent key and a never-written multimap both yield a shared empty collection
                // instead of throwing as a Dictionary indexer would.
                if ( this.dictionary == null )
                    return EmptyCollection<V>.GetInstance();

                KeyEntry collectionItem;
                if ( this.TryGetEntry(key, out collectionItem) )
                {
                    return collectionItem.Values;
                }

                return EmptyCollection<V>.GetInstance();
            }
        }

        public void Add( KeyValuePair<K, V> item )
        {
            this.Add( item.Key, item.Value );
        }

        public void Clear()
        {
            if (this.dictionary != null )
            {
                this.dictionary.Clear();
                // Count is reset only here; when the dictionary is null it is already 0.
                this.count = 0;
            }
        }

        public bool Contains( KeyValuePair<K, V> item )
        {
            if ( this.dictionary == null )
                return false;
            KeyEntry value;
            return this.TryGetEntry(item.Key, out value) && value.Values.Contains( item.Value );
        }

        /// <summary>
        /// Writes pairs in the order GetEnumerator yields them, starting at arrayIndex; the array
        /// needs Count free slots from that index.
        /// </summary>
        public void CopyTo( KeyValuePair<K, V>[] array, int arrayIndex )
        {
            foreach ( KeyValuePair<K, V> pair in this )
            {
                array[arrayIndex] = pair;
                arrayIndex++;
            }
        }

        public int Count
        {
			get
            {
                return this.count;
            }
        }

        /// <summary>
        /// Gets the number of items for a given key.
        /// </summary>
        public int GetCountByKey( K key )
        {
            if (this.dictionary == null)
                return 0;
            
            KeyEntry value;
            if ( this.TryGetEntry(key, out value) )
                return value.Values.GetCount();
            return 0;
        }

        /// <summary>
        /// Returns an array of the values for a given key, or an empty array
        /// if there isn't any value.
        /// </summary>
        public V[] GetArrayByKey( K key )
        {
            KeyEntry value;
            if (this.dictionary == null || !this.TryGetEntry(key, out value))
                return EmptyArray<V>.GetInstance();

            return value.Values.ToArray();
        }

        public IEnumerator< V > GetEnumeratorByKey( K key )
        {
            KeyEntry value;
            if (this.dictionary == null || !this.TryGetEntry(key, out value))
                return EmptyEnumerator<V>.GetInstance();

            return value.Values.GetEnumerator();
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public bool Remove( KeyValuePair<K, V> item )
        {
            return this.Remove( item.Key, item.Value );
        }

        public bool Remove( K key, V value )
        {
            if ( this.dictionary == null )
                return false;

            KeyEntry collectionItem;
            if ( this.TryGetEntry(key, out collectionItem))
                {
                    if ( !collectionItem.Values.Remove( value ) )
                        return false;

                    this.count--;

                    // An entry whose last value is removed is dropped, so ContainsKey and Keys
                    // stop reporting that key.
                    if ( collectionItem.Values.GetCount() == 0 )
                        this.dictionary.Remove( key );

                    return true;
            }

            return false;
        }

        /// <summary>
        /// Lazy iterator flattening each key's list into pairs, e.g. key a holding 1 and 2 yields
        /// (a,1) then (a,2); a never-written multimap yields nothing.
        /// </summary>
        public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
        {
            if ( this.dictionary != null )
            {
                foreach ( KeyValuePair<K,KeyEntry> pair in this.dictionary )
                {
                    foreach ( V value in pair.Value.Values )
                    {
                        yield return new KeyValuePair<K, V>( pair.Key, value );
                    }
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Drops the key with all its values, subtracting their number from count; returns false
        /// when the key is absent or nothing was ever added.
        /// </summary>
        public bool RemoveAll( K key )
        {
            KeyEntry collectionItem;
            if ( this.dictionary != null && this.TryGetEntry(key, out collectionItem) )
            {
                this.count -= collectionItem.Values.GetCount();
                this.dictionary.Remove(key);
                return true;
            }

            return false;
        }
    }
}
