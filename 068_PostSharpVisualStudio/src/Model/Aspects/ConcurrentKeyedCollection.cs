/*
 * A thread-safe collection that derives each item's key from the item itself, keeping at most one
 * item per key in a concurrent dictionary. Subclasses supply only the key selector. Lookups,
 * membership tests and removals by item all go through that derived key, so two items with equal
 * keys count as the same entry.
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

    protected ConcurrentDictionary<TKey, TItem> Dictionary => this.dictionary;

    protected abstract TKey GetKeyForItem( TItem item );

    public int Count => this.dictionary.Count;

    public bool IsReadOnly => false;

    public void Add( TItem item )
    {
      // We cannot just use TryAdd here because of concurrency issue.

      var actualItem = this.GetOrAdd( item );

      // GetOrAdd hands back the item already stored under the key, if there is one. A different
      // reference means another item held this key first, so Add throws and the caller's item is
      // not stored.
      if ( !ReferenceEquals( item, actualItem ) )
      {
        throw new InvalidOperationException();
      }
    }

    /// <summary>
    /// The factory can run more than once when threads race on the same key, but only one result is
    /// kept and returned to every caller.
    /// </summary>
    public TItem GetOrAdd( TKey key, Func<TKey, TItem> valueFactory ) => this.dictionary.GetOrAdd( key, valueFactory );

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
    
    /// <summary>
    /// This matches by key only, so it returns true for any stored item whose key equals this
    /// item's key.
    /// </summary>
    bool ICollection<TItem>.Contains( TItem item )
    {
      return this.dictionary.ContainsKey( this.GetKeyForItem( item ) );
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
    /// Removes whatever item is stored under this item's key, even if it is a different instance.
    /// </summary>
    public bool Remove( TItem item )
    {
      return this.RemoveKey( this.GetKeyForItem( item ) );
    }

    public bool RemoveKey( TKey key )
    {
      return this.dictionary.TryRemove( key, out _ );
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return ((IEnumerable) this.dictionary.Values).GetEnumerator();
    }
  }
}
