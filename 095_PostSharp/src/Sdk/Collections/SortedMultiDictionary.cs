using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
  /// <summary>
  /// A <see cref="MultiDictionary{TKey,TValue}"/> with the values sorted by key.
  /// </summary>
  public class SortedMultiDictionary<TKey, TValue> : MultiDictionary<TKey, TValue> where TKey : IComparable<TKey>
  {
    /// <summary>
    /// Initializes a new <see cref="SortedMultiDictionary{TKey,TValue}"/>.
    /// </summary>
    public SortedMultiDictionary()
    {
    }

    /// <summary>
    /// Initializes a new <see cref="SortedMultiDictionary{TKey,TValue}"/>.
    /// </summary>
    /// <param name="capacity">Initial capacity.</param>
    public SortedMultiDictionary(int capacity)
      : base(capacity)
    {
    }

    internal override bool InternalTryGetValue(TKey key, out Header header)
    {
      return ((SortedDictionary<TKey, Header>)((IDictionary<TKey, Header>)this.Implementation)).TryGetValue(key, out header);
    }

    internal override IDictionary<TKey, Header> InternalCreateDictionary(int capacity)
    {
      return new SortedDictionary<TKey, Header>();
    }


  }
}
