/*
 * Base for the model's keyed collections. Items live in a ConcurrentDictionary under a key that
 * each subclass derives from the item, and the type exposes them as an ICollection. Adding goes
 * through GetOrAdd, so under concurrent adds only one item is kept per key. Lookups return null
 * rather than throwing. Enumeration yields the dictionary's values with no guaranteed order.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Model.Collections
{
    public abstract class ConcurrentKeyedCollection<TKey, TItem> : ICollection<TItem> where TItem : class
    {
        private readonly ConcurrentDictionary<TKey, TItem> dictionary = new ConcurrentDictionary<TKey, TItem>();

        protected abstract TKey GetKeyForItem( TItem item );

        public int Count => this.dictionary.Count;

        public bool IsReadOnly => false;

        /// <summary>
        /// Add is strict. If another object already holds the key, GetOrAdd returns that object,
        /// and this throws InvalidOperationException while leaving the stored item in place. Adding
        /// the very same object twice does not throw.
        /// </summary>
        public void Add( TItem item )
        {
            var test = this.GetOrAdd( item );
            if ( !object.ReferenceEquals( item, test ) )
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Under contention the factory may run more than once, though only one result is stored
        /// and returned.
        /// </summary>
        public TItem GetOrAdd( TKey key, Func<TKey, TItem> valueFactory ) => this.dictionary.GetOrAdd( key, valueFactory );

        public TItem GetOrAdd( TKey key, TItem item ) => this.dictionary.GetOrAdd( key, item );

        public TItem GetOrAdd( TItem item ) => this.dictionary.GetOrAdd( this.GetKeyForItem( item ), item );

        public void Clear() => this.dictionary.Clear();

        public bool Contains( TKey key ) => this.dictionary.ContainsKey( key );

        bool ICollection<TItem>.Contains( TItem item )
        {
            return this.Contains( this.GetKeyForItem( item ) );
        }

        public void CopyTo( TItem[] array, int arrayIndex ) => this.dictionary.Values.CopyTo( array, arrayIndex );

        public IEnumerator<TItem> GetEnumerator() => this.dictionary.Values.GetEnumerator();

        /// <summary>
        /// Removes by key, so any stored item with an equal key goes, even a different object.
        /// </summary>
        public bool Remove( TItem item )
        {
            return this.RemoveKey( this.GetKeyForItem( item ) );
        }

        public bool RemoveKey( TKey key )
        {
            TItem item;
            return this.dictionary.TryRemove( key, out item );
        }

        /// <summary>
        /// A missing key yields null rather than KeyNotFoundException, which is why items are
        /// constrained to reference types.
        /// </summary>
        public TItem this[[Required] TKey key]
        {
            get
            {
                if ( this.dictionary == null )
                {
                    return null;
                }

                TItem value;
                this.dictionary.TryGetValue( key, out value );
                return value;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.dictionary.Values.GetEnumerator();
        }

        /// <summary>
        /// Keys with no item are skipped. The query is lazy, so it reads the collection when
        /// enumerated, not when this method is called.
        /// </summary>
        public IEnumerable<TItem> TryGetRange( IEnumerable<TKey> keys )
        {
            return keys.Select( k => this[k] ).Where( i => i != null );
        }

        public override string ToString()
        {
            return $"{{{this.GetType().Name} Count={this.Count}}}";
        }
    }
}
