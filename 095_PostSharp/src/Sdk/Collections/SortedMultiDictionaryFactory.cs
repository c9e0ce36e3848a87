using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
  /// <summary>
  /// Implementation of the <see cref="ICollectionFactory{T}"/> to create <see cref="SortedMultiDictionary{TKey,TValue}"/>
  /// instances.
  /// </summary>
  public sealed class SortedMultiDictionaryFactory<TKey, TValue> : ICollectionFactory<KeyValuePair<TKey, TValue>>
    where TKey : IComparable<TKey>
  {
    /// <summary>
    /// General instance of <see cref="SortedMultiDictionaryFactory{TKey,TValue}"/>.
    /// </summary>
    public static readonly SortedMultiDictionaryFactory<TKey, TValue> Default =
        new SortedMultiDictionaryFactory<TKey, TValue>();

    private SortedMultiDictionaryFactory()
    {
    }

    /// <summary>
    /// Creates a new <see cref="ICollection{T}"/>.
    /// </summary>
    /// <returns>A new <see cref="ICollection{T}"/>.</returns>
    public ICollection<KeyValuePair<TKey, TValue>> CreateCollection()
    {
      return new SortedMultiDictionary<TKey, TValue>();
    }

    /// <summary>
    /// Creates a new  <see cref="ICollection{T}"/>.
    /// </summary>
    /// <param name="capacity">Initial capacity.</param>
    /// <returns>A new  <see cref="ICollection{T}"/>.</returns>
    public ICollection<KeyValuePair<TKey, TValue>> CreateCollection(int capacity)
    {
      return new SortedMultiDictionary<TKey, TValue>( capacity );
    }

    /// <summary>
    /// Ensures that a given <see cref="ICollection{T}"/> has a capacity greater than
    /// or equals to a given count (e.g. it grows the hashtable in the case of a <see cref="System.Collections.Hashtable"/>).
    /// </summary>
    /// <param name="collection">A <see cref="ICollection{T}"/>.</param>
    /// <param name="capacity">Initial capacity.</param>
    public void EnsureCapacity(ICollection<KeyValuePair<TKey, TValue>> collection, int capacity)
    {
      // Nothing to do for a SortedMultiDictionary.
    }

  }
}
