/*
 * Base for the model's keyed collections. Items live in a ConcurrentDictionary under a key that
 * each subclass derives from the item, which gives thread-safe add, lookup and removal while still
 * presenting ICollection. Items have no insertion order; enumeration and CopyTo go over the
 * dictionary's values.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public abstract class ConcurrentKeyedCollection<TKey, TItem> : ICollection<TItem>
        where TItem : class
    {
        private readonly ConcurrentDictionary<TKey, TItem> dictionary = new ConcurrentDictionary<TKey, TItem>();

        protected abstract TKey GetKeyForItem( TItem item );

        protected ConcurrentDictionary<TKey, TItem> Dictionary
        {
            get { return this.dictionary; }
        }

        public int Count
        {
            get { return this.dictionary.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Throws InvalidOperationException when a different object already sits under the same
        /// key. Re-adding the very same object is accepted silently, because GetOrAdd returns it.
        /// </summary>
        public void Add( TItem item )
        {
            TItem existing = this.GetOrAdd( item );
            if ( !ReferenceEquals(item, existing))
            {
                throw new InvalidOperationException();
            }
        }

        public TItem GetOrAdd( TKey key, Func<TKey, TItem> valueFactory )
        {
            return this.dictionary.GetOrAdd( key, valueFactory );
        }

        /// <summary>
        /// Returns the stored item, which is the argument only if the key was free, so callers must
        /// use the result.
        /// </summary>
        public TItem GetOrAdd( TItem item )
        {
            return this.dictionary.GetOrAdd( this.GetKeyForItem( item ), item );
        }

        public void Clear()
        {
            this.dictionary.Clear();
        }

        public bool Contains( TKey key )
        {
            return this.dictionary.ContainsKey( key );
        }

        bool ICollection<TItem>.Contains( TItem item )
        {
            return this.Contains( this.GetKeyForItem( item ) );
        }

        public void CopyTo( TItem[] array, int arrayIndex )
        {
            this.dictionary.Values.CopyTo( array, arrayIndex );
        }

        public IEnumerator<TItem> GetEnumerator()
        {
            return this.dictionary.Values.GetEnumerator();
        }

        /// <summary>
        /// Removal goes by key, so a different object with an equal key is removed too; the result
        /// says whether anything was stored.
        /// </summary>
        public bool Remove( TItem item )
        {
            return this.RemoveKey( this.GetKeyForItem( item ) );
        }

        public bool RemoveKey( TKey key )
        {
            TItem removed;
            return this.dictionary.TryRemove( key, out removed );
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.dictionary.Values.GetEnumerator();
        }
    }
}
