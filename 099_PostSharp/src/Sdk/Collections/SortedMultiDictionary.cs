using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// Dictionary implementation that allows multiple identical keys to be stored. Supposes that keys 
    /// implement <see cref="IComparable{T}"/>.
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
        /// Initializes a new <see cref="SortedMultiDictionary{TKey,TValue}"/> having a given capacity.
        /// </summary>
        /// <param name="capacity">Initial capacity.</param>
        public SortedMultiDictionary(int capacity)
            : base(capacity)
        {
        }

        /// <summary>
        /// Tries to get value from the dictionary, potentially using the internal interface available in this class.
        /// </summary>
        internal override bool InternalTryGetValue(TKey key, out MultiDictionary<TKey, TValue>.Header header)
        {
            return ((SortedDictionary<TKey, MultiDictionary<TKey, TValue>.Header>)this.Implementation).TryGetValue(
                key, out header);
        }

        internal override IDictionary<TKey, MultiDictionary<TKey, TValue>.Header> InternalCreateDictionary(int capacity)
        {
            return new SortedDictionary<TKey, MultiDictionary<TKey, TValue>.Header>();
        }
    }



    /// <summary>
    /// Factory of <see cref="MultiDictionary{TKey,TValue}"/>.
    /// </summary>
    public sealed class SortedMultiDictionaryFactory<TKey, TValue> : ICollectionFactory<KeyValuePair<TKey, TValue>>
        where TKey : IComparable<TKey>
    {

#pragma warning disable CS8618
        SortedMultiDictionaryFactory()
#pragma warning restore CS8618
        {
        }


        /// <summary>
        /// Gets the default instance of <see cref="SortedMultiDictionaryFactory{TKey,TValue}"/>.
        /// </summary>
        public static readonly SortedMultiDictionaryFactory<TKey, TValue> Default = new SortedMultiDictionaryFactory<TKey, TValue>();

        /// <summary>
        /// Creates a <see cref="MultiDictionary{TKey,TValue}"/>.
        /// </summary>
        public ICollection<KeyValuePair<TKey, TValue>> CreateCollection()
        {
            return new SortedMultiDictionary<TKey, TValue>();
        }

        /// <summary>
        /// Creates a <see cref="MultiDictionary{TKey,TValue}"/>.
        /// </summary>
        /// <param name="capacity">Initial capacity.</param>
        public ICollection<KeyValuePair<TKey, TValue>> CreateCollection(int capacity)
        {
            return new SortedMultiDictionary<TKey, TValue>(capacity);
        }

        /// <summary>
        /// Ensures a given capacity of an existing <see cref="MultiDictionary{TKey,TValue}"/>. On
        /// <see cref="SortedMultiDictionary{TKey,TValue}"/>, this operation is no-op because the internal dictionary 
        /// is the <see cref="SortedDictionary{TKey,TValue}"/>, which does not support this operation.
        /// </summary>
        public void EnsureCapacity(ICollection<KeyValuePair<TKey, TValue>> collection, int capacity)
        {
            // Not supported
        }

    }
}
