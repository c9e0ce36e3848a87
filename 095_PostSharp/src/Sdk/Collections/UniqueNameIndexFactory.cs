/*
 * Creates UniqueNameIndex instances that all use this factory's string comparer. They can be
 * created as dictionaries through the base factory or as plain collections. The shared Instance
 * uses FastStringComparer, and ensuring capacity does nothing.
 */
using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
  /// <summary>
  /// Factory class for <see cref="UniqueNameIndex{T}"/>.
  /// </summary>
  internal class UniqueNameIndexFactory<T> : DictionaryFactory<string, T>, ICollectionFactory<T> where T : class, INamed
  {
    public static readonly UniqueNameIndexFactory<T> Instance = new UniqueNameIndexFactory<T>();

    private UniqueNameIndexFactory()
      : this(FastStringComparer.Instance)
    {
    }

    public UniqueNameIndexFactory(IEqualityComparer<string> comparer)
      : base(comparer)
    {

    }

    protected override Dictionary<string, T> CreateDictionaryImpl(int capacity)
    {
      // Returning a UniqueNameIndex means dictionaries from the base factory also support
      // name-keyed collection access.
      return new UniqueNameIndex<T>(capacity, this.Comparer);
    }

    #region ICollectionFactory<T> Members

    ICollection<T> ICollectionFactory<T>.CreateCollection()
    {
      // Starts with capacity 0, so the dictionary grows as items are added.
      return new UniqueNameIndex<T>(0, this.Comparer);
    }

    ICollection<T> ICollectionFactory<T>.CreateCollection(int capacity)
    {
      return new UniqueNameIndex<T>(capacity, this.Comparer);
    }

    void ICollectionFactory<T>.EnsureCapacity(ICollection<T> collection, int capacity)
    {
    }

    #endregion
  }
}
