/*
 * Creates SortedDictionary instances, either as dictionaries or as key-value collections, all
 * sharing one optional key comparer. Capacity arguments are ignored, since SortedDictionary takes
 * no capacity, and both EnsureCapacity methods do nothing.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// A class implementing <see cref="IDictionaryFactory{TKey,TValue}"/> and <see cref="ICollectionFactory{T}"/> that creates
    /// <see cref="SortedDictionary{TKey,TValue}"/>.  
    /// </summary>
    /// <typeparam name="TKey">Type of dictionary keys.</typeparam>
    /// <typeparam name="TValue">Type of dictionary values.</typeparam>
    public sealed class SortedDictionaryFactory<TKey, TValue> : IDictionaryFactory<TKey, TValue>,
                                                                ICollectionFactory<KeyValuePair<TKey, TValue>>
    {
        private readonly IComparer<TKey> comparer;

#pragma warning disable CS8618
        /// <summary>
        /// Used only by Default. It leaves comparer null, and SortedDictionary treats a null
        /// comparer as Comparer&lt;TKey&gt;.Default.
        /// </summary>
        SortedDictionaryFactory()
#pragma warning restore CS8618
        {
        }

        /// <summary>
        /// A null comparer passed here also falls back to the default ordering.
        /// </summary>
        public SortedDictionaryFactory(IComparer<TKey> comparer)
        {
            this.comparer = comparer;
        }

        /// <summary>
        /// Shared instance that orders keys by their default comparison.
        /// </summary>
        public static readonly SortedDictionaryFactory<TKey, TValue> Default = new SortedDictionaryFactory<TKey, TValue>();

        #region IDictionaryFactory implementation

        public IDictionary<TKey, TValue> CreateDictionary()
        {
            return new SortedDictionary<TKey, TValue>(this.comparer);
        }

        public IDictionary<TKey, TValue> CreateDictionary(int capacity)
        {
            return new SortedDictionary<TKey, TValue>(this.comparer);
        }

        public void EnsureCapacity(IDictionary<TKey, TValue> dictionary, int capacity)
        {
            // Not supported.
        }

        #endregion

        #region ICollectionFactory<KeyValuePair<TKey, TValue>> Members

        /// <summary>
        /// The created dictionary is itself a collection of key-value pairs, so the dictionary path
        /// is reused.
        /// </summary>
        public ICollection<KeyValuePair<TKey, TValue>> CreateCollection()
        {
            return this.CreateDictionary();
        }

        public ICollection<KeyValuePair<TKey, TValue>> CreateCollection(int capacity)
        {
            return this.CreateDictionary(capacity);
        }

        public void EnsureCapacity(ICollection<KeyValuePair<TKey, TValue>> collection, int capacity)
        {
            // Not supported
        }

        #endregion
    }
}
