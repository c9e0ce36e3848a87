/*
 * Provides a thread-safe keyed collection over a ConcurrentDictionary, where each subclass
 * supplies the key for an item. Add, Contains and Remove all work through that key, so two
 * distinct items with equal keys collide. Lookups with a key that is not present fall through to
 * defaults instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Model.Aspects
{
  public abstract class ConcurrentKeyedCollection<TKey, TItem> : ICollection<TItem> where TItem : class
  {
    private readonly ConcurrentDictionary<TKey, TItem> dictionary = new ConcurrentDictionary<TKey, TItem>();

    protected abstract TKey GetKeyForItem(TItem item);

    protected ConcurrentDictionary<TKey, TItem> Dictionary
    {
      get { return dictionary; }
    }

    public int Count
    {
      get { return dictionary.Count; }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    /// <summary>
    /// If an item already exists under the same key, this throws InvalidOperationException and the
    /// first item stays. Adding the same instance again does nothing.
    /// </summary>
    public void Add(TItem item)
    {
      TItem existing = GetOrAdd(item);
      if (!ReferenceEquals(item, existing))
        throw new InvalidOperationException();
    }

    public TItem GetOrAdd(TKey key, Func<TKey, TItem> valueFactory)
    {
      return dictionary.GetOrAdd(key, valueFactory);
    }

    public TItem GetOrAdd(TItem item)
    {
      return dictionary.GetOrAdd(GetKeyForItem(item), item);
    }

    public void Clear()
    {
      dictionary.Clear();
    }

    public bool Contains(TKey key)
    {
      return dictionary.ContainsKey(key);
    }

    bool ICollection<TItem>.Contains(TItem item)
    {
      return Contains(GetKeyForItem(item));
    }

    public void CopyTo(TItem[] array, int arrayIndex)
    {
      dictionary.Values.CopyTo(array, arrayIndex);
    }

    /// <summary>
    /// Enumerates a snapshot of the dictionary's Values, so concurrent adds or removals don't break
    /// iteration. The order of items is unspecified.
    /// </summary>
    public IEnumerator<TItem> GetEnumerator()
    {
      return dictionary.Values.GetEnumerator();
    }

    /// <summary>
    /// Removes whichever item is stored under this item's key, even if that is a different
    /// instance.
    /// </summary>
    public bool Remove(TItem item)
    {
      return RemoveKey(GetKeyForItem(item));
    }

    public bool RemoveKey(TKey key)
    {
      TItem removed;
      return dictionary.TryRemove(key, out removed);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return dictionary.Values.GetEnumerator();
    }
  }
}
