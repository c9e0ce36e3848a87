/*
 * Indexes named objects by their name in a dictionary, assuming each name appears once. The
 * collection methods take an item but work through its Name key, and lookups yield either a
 * read-only singleton or an empty array. Items can be removed under an old key after they are
 * renamed.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
  /// <summary>
  /// A specialized implemenation of a <see cref="Dictionary{TKey,TValue}"/> of <see cref="INamed"/> where the
  /// dictionary key is the objects's <see cref="INamed.Name"/> assuming that this name is unique in the
  /// collection.
  /// </summary>
  internal class UniqueNameIndex<T> : Dictionary<string, T>, IIndex<string, T> where T : class, INamed
  {
    public UniqueNameIndex(int capacity, IEqualityComparer<string> equalityComparer)
      : base(capacity, equalityComparer)
    {
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
      // Enumerating as T gives the stored items, not the key and value pairs.
      return this.Values.GetEnumerator();
    }

    #region ICollection<T> Members

    public void Add(T item)
    {
      // Dictionary.Add throws ArgumentException if an item with the same name is already present.
      this.Add(item.Name, item);
    }

    public bool Contains(T item)
    {
      // Matches by name only, so a different object with an equal name counts as contained.
      return this.ContainsKey(item.Name);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
      this.Values.CopyTo(array, arrayIndex);
    }

    public bool Remove(T item)
    {
      return this.Remove(item.Name);
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    #endregion

    #region IIndex<string,T> Members


    public T GetFirstValueByKey(string key)
    {
      T value;
      // When the key is missing, TryGetValue leaves value at default, which is null because T is a
      // class.
      this.TryGetValue(key, out value);
      return value;
    }

    public bool TryGetFirstValueByKey(string key, out T value)
    {
      return this.TryGetValue(key, out value);
    }

    public IEnumerable<T> GetValuesByKey(string key)
    {
      T element;
      if (this.TryGetValue(key, out element))
      {
        // The result is a read-only Singleton holding exactly one item.
        return new Singleton<T>(element);
      }
      else
      {
        return EmptyArray<T>.GetInstance();
      }

    }

    public bool Remove(T item, string oldKey)
    {
      // The item is ignored and the entry is removed by oldKey, which lets a renamed item be found
      // under the name it had when it was stored.
      return this.Remove(oldKey);
    }

    #endregion
  }
}
