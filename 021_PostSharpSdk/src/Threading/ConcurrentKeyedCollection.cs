/*
 * Keeps items in a ConcurrentDictionary keyed by a value that subclasses derive from each item
 * through GetKeyForItem, which Add, Contains and RemoveItem all call before touching the
 * dictionary. Add throws when the key is already taken, while Contains and Remove also require the
 * stored item to equal the given one. Clear is not supported. Enumeration, CopyTo and Count read
 * the dictionary's current values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PostSharp.Sdk.Threading
{
    public abstract class ConcurrentKeyedCollection<KeyType, ItemType> : ICollection<ItemType>
    {
        readonly ConcurrentDictionary<KeyType, ItemType> dictionary = new ConcurrentDictionary<KeyType, ItemType>();

        protected abstract KeyType GetKeyForItem( ItemType item );

        public IEnumerator<ItemType> GetEnumerator()
        {
            return this.dictionary.Values.GetEnumerator();
        }


        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add( ItemType item )
        {
            KeyType key = this.GetKeyForItem( item );
            // TryAdd checks for the key and inserts in one atomic step, so when two threads add
            // items with the same key only one succeeds and the other gets the ArgumentException.
            if ( !this.dictionary.TryAdd( key, item ) )
            {
                throw new ArgumentException( string.Format( "Duplicate key: '{0}'.", key ) );
            }
        }

        void ICollection<ItemType>.Clear()
        {
            // It cannot be supported because it could break invariants (items holding a read
            // lock are not supposed to see a ConcurrentKeyCollection that changed).
            throw new NotSupportedException();
        }

        public bool Contains( ItemType item )
        {
            KeyType key = this.GetKeyForItem( item );
            ItemType effectiveItem;
            if (!this.dictionary.TryGetValue( key, out effectiveItem ))
            {
                return false;
            }
            // A different item that maps to the same key counts as absent: if item A with key "x"
            // was added, a distinct item B with key "x" returns false.
            return Object.Equals( item, effectiveItem );
        }

        void ICollection<ItemType>.CopyTo( ItemType[] array, int arrayIndex )
        {
            this.dictionary.Values.CopyTo( array, arrayIndex );
        }

        public bool Remove( ItemType item )
        {
            return this.RemoveItem( item );
        }

        protected virtual bool RemoveItem( ItemType item )
        {
            KeyType key = this.GetKeyForItem( item );

            ItemType effectiveItem;
            if (!this.dictionary.TryGetValue( key, out effectiveItem ))
                return false;

            if ( !Object.Equals( item, effectiveItem ) )
                return false;

            // Removing by key and value deletes the entry only if it still holds a value equal to
            // item, so an entry added under this key by another thread since the lookup above is
            // left in place.
            return ((ICollection<KeyValuePair<KeyType, ItemType>>) this.dictionary).Remove( new KeyValuePair<KeyType, ItemType>( key, item ) );
        }

        public int Count
        {
            get { return this.dictionary.Count; }
        }

        bool ICollection<ItemType>.IsReadOnly
        {
            get { return false; }
        }

        public ItemType this[KeyType key]
        {
            get {
                ItemType item;
                // Unlike TryGetItem, a missing key throws KeyNotFoundException here.
                if ( !this.dictionary.TryGetValue(key, out item) )
                    throw new KeyNotFoundException();

                return item;
            }
        }

        public bool TryGetItem( KeyType key, out ItemType value )
        {
            return this.dictionary.TryGetValue( key, out value );
        }
    }
}
