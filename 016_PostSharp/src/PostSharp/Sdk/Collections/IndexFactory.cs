#region Using Directives

using System.Collections.Generic;

#endregion

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// Factory of collections.
    /// </summary>
    /// <typeparam name="T0">The type of the key of the items.</typeparam>
    /// <typeparam name="T1">The type of the items.</typeparam>
    public abstract class IndexFactory<T0,T1> : ICollectionFactory<T1>
        where T1 : class
    {

        /// <summary>
        /// Creates a new <see cref="ICollection{T}"/>.
        /// </summary>
        /// <returns>A new <see cref="Index{T0, T1}"/>.</returns>
        public abstract ICollection<T1> CreateCollection();

        /// <summary>
        /// Creates a new <see cref="ICollection{T}"/> and gives it an initial capacity.
        /// </summary>
        /// <param name="capacity">Initial capacity.</param>
        /// <returns>A new <see cref="Index{T0, T1}"/>.</returns>
        public virtual ICollection<T1> CreateCollection(int capacity)
        {
            ICollection<T1> collection = CreateCollection();
            EnsureCapacity( collection, capacity );
            return collection;
        }

        /// <summary>
        /// Ensures that an <see cref="Index{T0, T1}"/> has at least
        /// a given capacity.
        /// </summary>
        /// <param name="collection">A collection.</param>
        /// <param name="capacity">Expected Capacity.</param>
        public void EnsureCapacity(ICollection<T1> collection, int capacity)
        {
            ( (Index<T0, T1>) collection ).Capacity = capacity;
        }
    }
}
