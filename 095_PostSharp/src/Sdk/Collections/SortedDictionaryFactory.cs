using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
  /// <summary>
  /// Implementation of <see cref="SortedDictionary{TKey,TValue}"/> meeting the
  /// conventions of the PostSharp framework.
  /// </summary>
  public sealed class SortedDictionaryFactory<TKey, TValue> : IDictionaryFactory<TKey, TValue>, ICollectionFactory<KeyValuePair<TKey, TValue>>
  {
    /// <summary>
    /// A generic default factory for <see cref="SortedDictionary{TKey,TValue}"/>.
    /// </summary>
    public static readonly SortedDictionaryFactory<TKey, TValue> Default =
      new SortedDictionaryFactory<TKey, TValue>();

    private readonly IComparer<TKey> comparer;

    private SortedDictionaryFactory()
    {
    }

    /// <summary>
    /// Initializes a new <see cref="SortedDictionaryFactory{TKey,TValue}"/>.
    /// </summary>
    public SortedDictionaryFactory( IComparer<TKey> comparer )
    {
      this.comparer = comparer;
    }

    #region IDictionaryFactory<TKey,TValue> Members

    /// <summary>
    /// Creates a dictionary.
    /// </summary>
    /// <returns>A new dictionary.</returns>
    public IDictionary<TKey, TValue> CreateDictionary()
    {
      return new SortedDictionary<TKey, TValue>( this.comparer );
    }

    /// <summary>
    /// Creates a new empty dictionary with a specified initial capacity.
    /// </summary>
    /// <param name="capacity">Initial capacity.</param>
    /// <returns>A new dictionary.</returns>
    public IDictionary<TKey, TValue> CreateDictionary( int capacity )
    {
      return new SortedDictionary<TKey, TValue>( this.comparer );
    }

    /// <summary>
    /// Ensures that a given <see cref="IDictionary{TKey,TValue}"/> has a capacity greater than
    /// or equals to a given count (e.g. it grows the hashtable in the case of a <see cref="System.Collections.Hashtable"/>).
    /// </summary>
    /// <param name="dictionary">A dictionary.</param>
    /// <param name="capacity">Initial capacity.</param>
    public void EnsureCapacity( IDictionary<TKey, TValue> dictionary, int capacity )
    {
      // There is nothing to do for a SortedDictionary.
    }

    #endregion

    #region ICollectionFactory<KeyValuePair<TKey,TValue>> Members

    /// <summary>
    /// Creates a new <see cref="ICollection{T}"/>.
    /// </summary>
    /// <returns>A new <see cref="ICollection{T}"/>.</returns>
    public ICollection<KeyValuePair<TKey, TValue>> CreateCollection()
    {
      return CreateDictionary();
    }

    /// <summary>
    /// Creates a new  <see cref="ICollection{T}"/>.
    /// </summary>
    /// <param name="capacity">Initial capacity.</param>
    /// <returns>A new  <see cref="ICollection{T}"/>.</returns>
    public ICollection<KeyValuePair<TKey, TValue>> CreateCollection( int capacity )
    {
      return CreateDictionary( capacity );
    }

    /// <summary>
    /// Ensures that a given <see cref="ICollection{T}"/> has a capacity greater than
    /// or equals to a given count (e.g. it grows the hashtable in the case of a <see cref="System.Collections.Hashtable"/>).
    /// </summary>
    /// <param name="collection">A <see cref="ICollection{T}"/>.</param>
    /// <param name="capacity">Initial capacity.</param>
    public void EnsureCapacity( ICollection<KeyValuePair<TKey, TValue>> collection, int capacity )
    {
      // There is nothing to do for a SortedDictionary.
    }

    #endregion
  }
}
