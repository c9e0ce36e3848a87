/*
 * Keeps items in a ConcurrentDictionary under a key that each subclass derives from the item
 * through GetKeyForItem. Add, Remove and the item form of Contains all go through that method, so
 * it must return the same key for an item every time it is called. Add uses GetOrAdd and throws if
 * a different item already holds the key. The indexer and TryGetRange return null for a missing
 * key instead of throwing.
 */
using PostSharp.Patterns.Contracts;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Model.Collections
{
    public abstract class ConcurrentKeyedCollection<TKey, TItem> : ICollection<TItem>
        where TItem : class
    {
        protected ConcurrentDictionary<TKey, TItem> Dictionary { get; } = new ConcurrentDictionary<TKey, TItem>();

        protected abstract TKey GetKeyForItem( TItem item );

        public int Count => this.Dictionary.Count;

        public bool IsReadOnly => false;

        public void Add( TItem item )
        {
            var added = this.GetOrAdd( item );
            // With the class constraint this is a reference comparison: re-adding the same
            // instance succeeds quietly, while a different instance with an existing key throws.
            if ( item != added )
            {
                throw new System.InvalidOperationException();
            }
        }

        public TItem GetOrAdd( TKey key, System.Func<TKey, TItem> valueFactory ) => this.Dictionary.GetOrAdd( key, valueFactory );
        /// <summary>
        /// If the key is already present, the stored item is returned and the argument is not
        /// stored.
        /// </summary>
        public TItem GetOrAdd( TItem item ) => this.Dictionary.GetOrAdd( this.GetKeyForItem( item ), item );

        public void Clear() => this.Dictionary.Clear();

        public bool Contains( TKey key ) => this.Dictionary.ContainsKey( key );

        /// <summary>
        /// A null item returns false without calling GetKeyForItem on it.
        /// </summary>
        bool ICollection<TItem>.Contains( TItem item ) => item != null && this.Dictionary.ContainsKey( this.GetKeyForItem( item ) );

        public void CopyTo( TItem[] array, int arrayIndex ) => this.Dictionary.Values.CopyTo( array, arrayIndex );

        public IEnumerator<TItem> GetEnumerator() => this.Dictionary.Values.GetEnumerator();

        public bool Remove( TItem item ) => this.RemoveKey( this.GetKeyForItem( item ) );

        public bool RemoveKey( TKey key ) => this.Dictionary.TryRemove( key, out var _ );

        public TItem this[
                [Required]
                TKey key]
        {
            get
            {
                if ( this.Dictionary == default )
                {
                    return default;
                }

                // When the key is absent, TryGetValue leaves value null, so missing keys yield
                // null.
                this.Dictionary.TryGetValue( key, out var value );
                return value;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => this.Dictionary.Values.GetEnumerator();

        /// <summary>
        /// Missing keys are dropped, so the result can be shorter than keys. The lookups run
        /// lazily, when the result is enumerated.
        /// </summary>
        public IEnumerable<TItem> TryGetRange( IEnumerable<TKey> keys ) => keys.Select( k => this[k] ).Where( i => i != null );

        public override string ToString() => $"{{{this.GetType().Name} Count={this.Count}}}";
    }
}
