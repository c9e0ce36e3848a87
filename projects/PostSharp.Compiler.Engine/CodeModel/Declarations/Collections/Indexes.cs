/*
 * Holds the collections that the code model keeps its declarations in: shared empty instances,
 * plain lists, and indexes that look items up by a key each item yields itself (a name, an
 * ordinal, or a key chosen by a subclass). An IndexedCollection files every item in several such
 * indexes at once, each built by a factory. Adding or removing goes through every index, while
 * counting, enumeration and Contains use only index 0. When a property that gives a key changes,
 * the owner must call OnItemKeyChanged or OnItemPropertyChanged with the old key, because the
 * indexes would otherwise still file the item under that old key.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// Shows the items of a collection in the debugger.
    /// </summary>
    internal sealed class CollectionDebuggerTypeProxy
    {
        /// <summary>
        /// Read on every access to Items, so the debugger always sees the collection's current
        /// contents.
        /// </summary>
        private readonly ICollection collection;

        public CollectionDebuggerTypeProxy( ICollection collection )
        {
            this.collection = collection;
        }

        /// <summary>
        /// RootHidden makes the debugger show the array's elements directly under the collection
        /// rather than as a nested Items node.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable( System.Diagnostics.DebuggerBrowsableState.RootHidden )]
        public object[] Items
        {
            get
            {
                // A new array is filled on each read; it is a snapshot, and changing it does not
                // change the collection.
                object[] items = new object[this.collection.Count];
                this.collection.CopyTo( items, 0 );
                return items;
            }
        }
    }

    /// <summary>
    /// Shared empty instances.
    /// </summary>
    public static class EmptyArray<T>
    {
        /// <summary>
        /// A zero-length array has no elements that could be changed, so one instance per element
        /// type can be shared by every caller.
        /// </summary>
        private static readonly T[] instance = new T[0];

        public static T[] GetInstance() => instance;
    }

    public static class EmptyCollection<T>
    {
        /// <summary>
        /// One instance per T serves every caller, since nothing can be stored in it.
        /// </summary>
        private static readonly ReadOnlyCollectionOfArray instance = new ReadOnlyCollectionOfArray();

        public static ICollection<T> GetInstance() => instance;

        private sealed class ReadOnlyCollectionOfArray : ICollection<T>, IReadOnlyCollection<T>
        {
            public int Count => 0;

            public bool IsReadOnly => true;

            public void Add( T item ) => throw new NotSupportedException( "The collection is read-only." );

            /// <summary>
            /// Empty already, so clearing has nothing to do and does not throw, unlike Add.
            /// </summary>
            public void Clear()
            {
            }

            public bool Contains( T item ) => false;

            /// <summary>
            /// Copies nothing, so the array and the index are left as they were.
            /// </summary>
            public void CopyTo( T[] array, int arrayIndex )
            {
            }

            public bool Remove( T item ) => false;

            public IEnumerator<T> GetEnumerator() => EmptyEnumerator<T>.GetInstance();

            IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
        }
    }

    public sealed class EmptyEnumerator<T> : IEnumerator<T>
    {
        private static readonly EmptyEnumerator<T> instance = new EmptyEnumerator<T>();

        private EmptyEnumerator()
        {
        }

        public static IEnumerator<T> GetInstance() => instance;

        /// <summary>
        /// There is never a current element, because MoveNext always returns false.
        /// </summary>
        public T Current => default;

        object IEnumerator.Current => default( T );

        public bool MoveNext() => false;

        public void Reset()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Creates plain lists.
    /// </summary>
    public sealed class ListFactory<T> : ICollectionFactory<T>
    {
        /// <summary>
        /// The constructor is private, so this singleton is the only instance.
        /// </summary>
        public static readonly ListFactory<T> Default = new ListFactory<T>();

        private ListFactory()
        {
        }

        public ICollection<T> CreateCollection() => new List<T>();

        public ICollection<T> CreateCollection( int capacity ) => new List<T>( capacity );

        public void EnsureCapacity( ICollection<T> collection, int capacity )
        {
            // The cast throws InvalidCastException for any collection that this factory did not
            // create as a List<T>.
            List<T> list = (List<T>) collection;
            // Capacity only grows here; a smaller request leaves the list as it is.
            if ( list.Capacity < capacity )
                list.Capacity = capacity;
        }
    }

    /// <summary>
    /// An index of items by a unique key that the item itself gives (<see cref="GetItemKey"/>), kept in a dictionary made
    /// by the factory given to the constructor (a sorted one gives the items in key order).
    /// </summary>
    public abstract class Index<TKey, TValue> : IIndex<TKey, TValue> where TValue : class
    {
        /// <summary>
        /// Kept so that Capacity can later ask the same factory to grow the dictionary it created.
        /// </summary>
        private readonly IDictionaryFactory<TKey, TValue> factory;
        private IDictionary<TKey, TValue> dictionary;

        protected Index( IDictionaryFactory<TKey, TValue> factory )
        {
            this.factory = factory;
            this.dictionary = factory.CreateDictionary();
        }

        protected abstract TKey GetItemKey( TValue value );

        public int Capacity
        {
            get => this.dictionary.Count;
            set => this.factory.EnsureCapacity( this.dictionary, value );
        }

        /// <summary>
        /// The key comes from the item itself, so an item whose key later changes must be filed
        /// again through Remove(item, oldKey) and then Add.
        /// </summary>
        public void Add( TValue item ) => this.dictionary.Add( this.GetItemKey( item ), item );

        public void Clear() => this.dictionary.Clear();

        /// <summary>
        /// A different object filed under the same key does not count; the stored value must be
        /// this very instance.
        /// </summary>
        public bool Contains( TValue item )
            => this.dictionary.TryGetValue( this.GetItemKey( item ), out TValue existing ) && ReferenceEquals( existing, item );

        public void CopyTo( TValue[] array, int arrayIndex ) => this.dictionary.Values.CopyTo( array, arrayIndex );

        public bool Remove( TValue item ) => this.Remove( item, this.GetItemKey( item ) );

        /// <summary>
        /// Lets a caller remove an item whose key has changed since it was added, by looking it up
        /// under the key it was filed with. Nothing is removed when another object holds that key.
        /// </summary>
        public bool Remove( TValue item, TKey oldKey )
        {
            if ( this.dictionary.TryGetValue( oldKey, out TValue existing ) && ReferenceEquals( existing, item ) )
                return this.dictionary.Remove( oldKey );
            return false;
        }

        public int Count => this.dictionary.Count;

        public bool IsReadOnly => false;

        public TValue GetFirstValueByKey( TKey key )
        {
            // When the key is absent, TryGetValue leaves the out value at its default, so the
            // method returns null.
            this.dictionary.TryGetValue( key, out TValue value );
            return value;
        }

        public bool TryGetFirstValueByKey( TKey key, out TValue value ) => this.dictionary.TryGetValue( key, out value );

        /// <summary>
        /// A unique index holds at most one item per key, so the result is either a one-item
        /// sequence or the shared empty array.
        /// </summary>
        public IEnumerable<TValue> GetValuesByKey( TKey key )
            => this.dictionary.TryGetValue( key, out TValue value ) ? new Singleton<TValue>( value ) : EmptyArray<TValue>.GetInstance();

        public IEnumerator<TValue> GetEnumerator() => this.dictionary.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    /// <summary>
    /// An index by a key that several items may share, in the order the items were added.
    /// </summary>
    internal abstract class MultiIndex<TKey, TValue> : IIndex<TKey, TValue> where TValue : class
    {
        /// <summary>
        /// Each key maps to the items filed under it, in the order they were added; a key is
        /// dropped once its list becomes empty.
        /// </summary>
        private readonly Dictionary<TKey, List<TValue>> dictionary;
        /// <summary>
        /// Holds every item in the order it was added, and drives Count, CopyTo and enumeration.
        /// </summary>
        private readonly List<TValue> items;

        protected MultiIndex( int capacity, IEqualityComparer<TKey> comparer )
        {
            this.dictionary = new Dictionary<TKey, List<TValue>>( capacity, comparer );
            this.items = new List<TValue>( capacity );
        }

        protected abstract TKey GetItemKey( TValue value );

        public void Add( TValue item )
        {
            TKey key = this.GetItemKey( item );
            if ( !this.dictionary.TryGetValue( key, out List<TValue> list ) )
            {
                // Created with room for one item, since most keys are expected to hold a single
                // item.
                list = new List<TValue>( 1 );
                this.dictionary.Add( key, list );
            }

            list.Add( item );
            this.items.Add( item );
        }

        public void Clear()
        {
            this.dictionary.Clear();
            this.items.Clear();
        }

        /// <summary>
        /// Uses the item's current key; an item whose key changed since it was added is found only
        /// through Remove(item, oldKey).
        /// </summary>
        public bool Contains( TValue item ) => this.dictionary.TryGetValue( this.GetItemKey( item ), out List<TValue> list ) && list.Contains( item );

        public void CopyTo( TValue[] array, int arrayIndex ) => this.items.CopyTo( array, arrayIndex );

        public bool Remove( TValue item ) => this.Remove( item, this.GetItemKey( item ) );

        public bool Remove( TValue item, TKey oldKey )
        {
            // Returns false, and leaves the flat list untouched, when the item is not filed under
            // oldKey.
            if ( !this.dictionary.TryGetValue( oldKey, out List<TValue> list ) || !list.Remove( item ) )
                return false;

            // Dropping the emptied key keeps lookups from reaching a list with no items in it.
            if ( list.Count == 0 )
                this.dictionary.Remove( oldKey );

            // Removes the first entry equal to the item from the flat list, the same match that
            // list.Remove used above.
            this.items.Remove( item );
            return true;
        }

        public int Count => this.items.Count;

        public bool IsReadOnly => false;

        public TValue GetFirstValueByKey( TKey key )
        {
            this.TryGetFirstValueByKey( key, out TValue value );
            return value;
        }

        public bool TryGetFirstValueByKey( TKey key, out TValue value )
        {
            // A Dictionary throws on a null key, so a null key is answered as not found here
            // instead.
            if ( key != null && this.dictionary.TryGetValue( key, out List<TValue> list ) && list.Count > 0 )
            {
                value = list[0];
                return true;
            }

            value = null;
            return false;
        }

        public IEnumerable<TValue> GetValuesByKey( TKey key )
            => key != null && this.dictionary.TryGetValue( key, out List<TValue> list ) ? list.ToArray() : EmptyArray<TValue>.GetInstance();

        public IEnumerator<TValue> GetEnumerator() => this.items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    internal sealed class NonUniqueNameIndex<T> : MultiIndex<string, T> where T : class, INamed
    {
        public NonUniqueNameIndex( int capacity, IEqualityComparer<string> comparer ) : base( capacity, comparer )
        {
        }

        /// <summary>
        /// A null name is filed under the empty string, because the dictionary does not accept a
        /// null key.
        /// </summary>
        protected override string GetItemKey( T value ) => value.Name ?? "";
    }

    internal sealed class NonUniqueNameIndexFactory<T> : ICollectionFactory<T> where T : class, INamed
    {
        /// <summary>
        /// Ordinal and OrdinalIgnoreCase decide whether names that differ only in letter case share
        /// one key.
        /// </summary>
        public static readonly NonUniqueNameIndexFactory<T> CaseSensitive = new NonUniqueNameIndexFactory<T>( StringComparer.Ordinal );
        public static readonly NonUniqueNameIndexFactory<T> CaseInsensitive = new NonUniqueNameIndexFactory<T>( StringComparer.OrdinalIgnoreCase );

        private readonly IEqualityComparer<string> comparer;

        private NonUniqueNameIndexFactory( IEqualityComparer<string> comparer )
        {
            this.comparer = comparer;
        }

        public ICollection<T> CreateCollection() => new NonUniqueNameIndex<T>( 0, this.comparer );

        public ICollection<T> CreateCollection( int capacity ) => new NonUniqueNameIndex<T>( capacity, this.comparer );

        /// <summary>
        /// The index is given its capacity when it is created, so nothing is reserved here.
        /// </summary>
        public void EnsureCapacity( ICollection<T> collection, int capacity )
        {
        }
    }

    /// <summary>
    /// An index sorted by an integer key (an ordinal or a row number). Items mostly come in key order, so an add is
    /// usually an append.
    /// </summary>
    public abstract class AppendingSortedListInt32Index<T> : IIndex<int, T> where T : class
    {
        /// <summary>
        /// When false, Add throws ArgumentException for a key that is already present; when true,
        /// items with equal keys are kept in the order they were added.
        /// </summary>
        private readonly bool allowDuplicates;
        /// <summary>
        /// Kept sorted by key at all times, so lookups can use binary search.
        /// </summary>
        private readonly List<KeyValuePair<int, T>> items = new List<KeyValuePair<int, T>>();

        protected AppendingSortedListInt32Index( bool allowDuplicates )
        {
            this.allowDuplicates = allowDuplicates;
        }

        protected abstract int GetItemKey( T value );

        public int Capacity
        {
            get => this.items.Capacity;
            set
            {
                // Capacity only grows; setting a smaller value is ignored.
                if ( this.items.Capacity < value )
                    this.items.Capacity = value;
            }
        }

        // First position whose key is >= key.
        private int LowerBound( int key )
        {
            // Binary search over the half-open range [lo, hi). For keys [1,3,3,7] and key 3 it
            // returns 1; for key 4 it returns 3; for a key above every item it returns Count.
            int lo = 0, hi = this.items.Count;
            while ( lo < hi )
            {
                int mid = (lo + hi) >> 1;
                if ( this.items[mid].Key < key )
                    lo = mid + 1;
                else
                    hi = mid;
            }

            return lo;
        }

        public void Add( T item )
        {
            int key = this.GetItemKey( item );
            int count = this.items.Count;
            // Fast path: appending keeps the list sorted when the new key is above the last one,
            // or equal to it when duplicates are allowed. A duplicate key that is not allowed
            // falls through to the search below, which throws.
            if ( count == 0 || this.items[count - 1].Key < key || (this.allowDuplicates && this.items[count - 1].Key == key) )
            {
                this.items.Add( new KeyValuePair<int, T>( key, item ) );
                return;
            }

            // Slow path. For keys [0,2,2,5] and a duplicate 2, LowerBound gives 1, the loop below
            // moves to 3, and the insert gives [0,2,2,2,5], keeping the order in which equal keys
            // were added.
            int position = this.LowerBound( key );
            if ( position < count && this.items[position].Key == key )
            {
                if ( !this.allowDuplicates )
                    throw new ArgumentException( string.Format( "An item with the key {0} is already present.", key ) );

                while ( position < count && this.items[position].Key == key )
                    position++;
            }

            this.items.Insert( position, new KeyValuePair<int, T>( key, item ) );
        }

        public void Clear() => this.items.Clear();

        public bool Contains( T item ) => this.IndexOf( item, this.GetItemKey( item ) ) >= 0;

        private int IndexOf( T item, int key )
        {
            // Scans only the run of equal keys that starts at the lower bound, comparing items by
            // reference.
            for ( int i = this.LowerBound( key ); i < this.items.Count && this.items[i].Key == key; i++ )
            {
                if ( ReferenceEquals( this.items[i].Value, item ) )
                    return i;
            }

            return -1;
        }

        public void CopyTo( T[] array, int arrayIndex )
        {
            // Writes values in key order; the array must have room for Count items starting at
            // arrayIndex.
            foreach ( KeyValuePair<int, T> pair in this.items )
                array[arrayIndex++] = pair.Value;
        }

        public bool Remove( T item ) => this.Remove( item, this.GetItemKey( item ) );

        /// <summary>
        /// Looks the item up under oldKey, so an item can still be removed after the property that
        /// gives its key has changed.
        /// </summary>
        public bool Remove( T item, int oldKey )
        {
            int i = this.IndexOf( item, oldKey );
            if ( i < 0 )
                return false;
            this.items.RemoveAt( i );
            return true;
        }

        public int Count => this.items.Count;

        public bool IsReadOnly => false;

        public T GetFirstValueByKey( int key )
        {
            this.TryGetFirstValueByKey( key, out T value );
            return value;
        }

        public bool TryGetFirstValueByKey( int key, out T value )
        {
            // With duplicates, the first item is the one added earliest among those with this key.
            int i = this.LowerBound( key );
            if ( i < this.items.Count && this.items[i].Key == key )
            {
                value = this.items[i].Value;
                return true;
            }

            value = null;
            return false;
        }

        public IEnumerable<T> GetValuesByKey( int key )
        {
            // Runs lazily, so the list must not change while the sequence is being enumerated.
            for ( int i = this.LowerBound( key ); i < this.items.Count && this.items[i].Key == key; i++ )
                yield return this.items[i].Value;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for ( int i = 0; i < this.items.Count; i++ )
                yield return this.items[i].Value;
        }

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    public abstract class AppendingSortedListInt32IndexFactory<T> : ICollectionFactory<T> where T : class
    {
        protected abstract AppendingSortedListInt32Index<T> CreateCollectionImpl();

        public ICollection<T> CreateCollection() => this.CreateCollectionImpl();

        public ICollection<T> CreateCollection( int capacity )
        {
            AppendingSortedListInt32Index<T> index = this.CreateCollectionImpl();
            // Capacity only grows, so a capacity of 0 leaves the new list as it is.
            index.Capacity = capacity;
            return index;
        }

        /// <summary>
        /// The cast throws InvalidCastException for a collection that this factory did not create.
        /// </summary>
        public void EnsureCapacity( ICollection<T> collection, int capacity ) => ((AppendingSortedListInt32Index<T>) collection).Capacity = capacity;
    }

    /// <summary>
    /// Index of positioned items (parameters, generic parameters) by their ordinal.
    /// </summary>
    public sealed class OrdinalIndexFactory<T> : AppendingSortedListInt32IndexFactory<T> where T : class, CodeModel.IPositioned
    {
        /// <summary>
        /// The unique instance makes an index that throws when a second item has an ordinal that is
        /// already present; the other keeps both.
        /// </summary>
        public static readonly OrdinalIndexFactory<T> UniqueInstance = new OrdinalIndexFactory<T>( false );
        public static readonly OrdinalIndexFactory<T> AllowDuplicatesInstance = new OrdinalIndexFactory<T>( true );

        private readonly bool allowDuplicates;

        private OrdinalIndexFactory( bool allowDuplicates )
        {
            this.allowDuplicates = allowDuplicates;
        }

        protected override AppendingSortedListInt32Index<T> CreateCollectionImpl() => new PositionIndex( this.allowDuplicates );

        private sealed class PositionIndex : AppendingSortedListInt32Index<T>
        {
            public PositionIndex( bool allowDuplicates ) : base( allowDuplicates )
            {
            }

            protected override int GetItemKey( T value ) => value.Ordinal;
        }
    }

    /// <summary>
    /// A collection kept in several indexes at once (one per factory). Index 0 gives the enumeration order.
    /// </summary>
    public class IndexedCollection<T> : ICollection<T> where T : class
    {
        private readonly ICollection<T>[] indexes;

        public IndexedCollection( ICollectionFactory<T>[] indexFactories, int capacity )
        {
            // The indexes stay in the order of the factories, and that position is the index
            // number that the protected lookups take.
            this.indexes = new ICollection<T>[indexFactories.Length];
            for ( int i = 0; i < indexFactories.Length; i++ )
                this.indexes[i] = indexFactories[i].CreateCollection( capacity );
        }

        protected IEnumerable<T> GetOrderedValues( int index ) => this.indexes[index];

        /// <summary>
        /// The cast throws InvalidCastException if TKey does not match the key type of the index at
        /// that position.
        /// </summary>
        protected bool TryGetFirstValueByKey<TKey>( int index, TKey key, out T value )
            => ((IIndex<TKey, T>) this.indexes[index]).TryGetFirstValueByKey( key, out value );

        protected IEnumerable<T> GetValuesByKey<TKey>( int index, TKey key ) => ((IIndex<TKey, T>) this.indexes[index]).GetValuesByKey( key );

        /// <summary>
        /// Files an item anew in one index after the property that gives its key there changed.
        /// </summary>
        protected void OnItemPropertyChanged<TKey>( int index, T item, TKey oldKey )
        {
            IIndex<TKey, T> i = (IIndex<TKey, T>) this.indexes[index];
            // The item is filed again only if it was found under oldKey; Add then reads the new
            // key from the item.
            if ( i.Remove( item, oldKey ) )
                i.Add( item );
        }

        /// <summary>
        /// Re-keys an item in every index keyed by <typeparamref name="TKey"/> (name or ordinal change).
        /// </summary>
        internal void OnItemKeyChanged<TKey>( T item, TKey oldKey )
        {
            for ( int i = 0; i < this.indexes.Length; i++ )
            {
                // Only indexes whose key type is TKey can hold an item under such a key, so
                // indexes keyed by other types are skipped.
                if ( this.indexes[i] is IIndex<TKey, T> )
                    this.OnItemPropertyChanged( i, item, oldKey );
            }
        }

        public void Add( T item )
        {
            // No rollback: if one index throws, for example on a duplicate key, the indexes before
            // it already hold the item.
            foreach ( ICollection<T> index in this.indexes )
                index.Add( item );
        }

        public void Clear()
        {
            foreach ( ICollection<T> index in this.indexes )
                index.Clear();
        }

        public bool Contains( T item ) => this.indexes[0].Contains( item );

        public void CopyTo( T[] array, int arrayIndex ) => this.indexes[0].CopyTo( array, arrayIndex );

        public bool Remove( T item )
        {
            bool removed = false;
            foreach ( ICollection<T> index in this.indexes )
                removed |= index.Remove( item );
            return removed;
        }

        public int Count => this.indexes[0].Count;

        public bool IsReadOnly => false;

        public IEnumerator<T> GetEnumerator() => this.indexes[0].GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    public abstract class IndexedCollectionFactory<T> : ICollectionFactory<T> where T : class
    {
        protected abstract IndexedCollection<T> CreateCollection( int capacity );

        /// <summary>
        /// With no capacity given, the collection is created with room for 4 items.
        /// </summary>
        ICollection<T> ICollectionFactory<T>.CreateCollection() => this.CreateCollection( 4 );

        ICollection<T> ICollectionFactory<T>.CreateCollection( int capacity ) => this.CreateCollection( capacity );

        void ICollectionFactory<T>.EnsureCapacity( ICollection<T> collection, int capacity )
        {
        }
    }
}

namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// A collection whose capacity is reserved ahead (the code model's child collections).
    /// </summary>
    public interface IPreAllocatedCollection<T> : ICollection<T>
    {
        /// <summary>
        /// Reserves room for at least this many items ahead of adding them.
        /// </summary>
        void EnsureCapacity( int capacity );
    }
}
