/*
 * Creates UniqueNameIndex collections of named items keyed by string, either through the
 * DictionaryFactory base or through ICollectionFactory<T>, all using this factory's string
 * comparer.
 */
using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// Factory of <see cref="UniqueNameIndex{TNamed}"/>.
    /// </summary>
    internal class UniqueNameIndexFactory<T> : DictionaryFactory<string, T>, ICollectionFactory<T> where T : class, INamed
    {
#pragma warning disable CS8618
        /// <summary>
        /// Backs Instance, using FastStringComparer.Instance as the comparer.
        /// </summary>
        UniqueNameIndexFactory()
#pragma warning restore CS8618
            : this(FastStringComparer.Instance)
        {
        }

        public UniqueNameIndexFactory(IEqualityComparer<string> comparer)
            : base(comparer)
        {
        }

        protected override Dictionary<string, T> CreateDictionaryImpl(int capacity)
        {
            return new UniqueNameIndex<T>(capacity, this.Comparer);
        }

        ICollection<T> ICollectionFactory<T>.CreateCollection()
        {
            // A collection created without a size starts with capacity 0.
            return new UniqueNameIndex<T>(0, this.Comparer);
        }

        ICollection<T> ICollectionFactory<T>.CreateCollection(int capacity)
        {
            return new UniqueNameIndex<T>(capacity, this.Comparer);
        }

        /// <summary>
        /// Does nothing, so an existing index keeps its current capacity.
        /// </summary>
        void ICollectionFactory<T>.EnsureCapacity(ICollection<T> collection, int capacity)
        {
            // Not supported
        }

        public static readonly UniqueNameIndexFactory<T> Instance = new UniqueNameIndexFactory<T>();
    }
}
