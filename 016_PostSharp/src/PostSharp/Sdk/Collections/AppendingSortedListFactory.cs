#region Using Directives

using System;

#endregion

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// Factory of appending sorted lists.
    /// </summary>
    /// <typeparam name="T0">Type of the keys.</typeparam>
    /// <typeparam name="T1">Type of the values.</typeparam>
    [Obsolete]
    public sealed class AppendingSortedListFactory<T0, T1> : IDictionaryFactory<T0, T1>, ICollectionFactory<System.Collections.Generic.KeyValuePair<T0, T1>>
        where T0 : IComparable<T0>, IEquatable<T0>
        where T1 : class
    {
        /// <summary>
        /// Flag to indicate whether duplicates are allowed.
        /// </summary>
        private readonly bool AllowDuplicates;

        /// <summary>
        /// Instance for a factory of sorted lists that do not allow duplicates.
        /// </summary>
        public static readonly AppendingSortedListFactory<T0, T1> NoDuplicateInstance = new AppendingSortedListFactory<T0, T1>( false );

        /// <summary>
        /// Instance for a factory of sorted lists that allow duplicates.
        /// </summary>
        public static readonly AppendingSortedListFactory<T0, T1> AllowDuplicatesInstance = new AppendingSortedListFactory<T0, T1>( true );

        private AppendingSortedListFactory( bool allowDuplicates )
        {
            this.AllowDuplicates = allowDuplicates;
        }

        /// <summary>
        /// Creates a dictionary.
        /// </summary>
        /// <returns>A new dictionary.</returns>
        private AppendingSortedList<T0, T1> CreateDictionary()
        {
            return new AppendingSortedList<T0, T1>( AllowDuplicates );
        }

        /// <summary>
        /// Creates a dictionary.
        /// </summary>
        /// <param name="capacity">Initiali value of the capacity of the dictionary.</param>
        /// <returns>A new dictionary.</returns>
        private AppendingSortedList<T0, T1> CreateDictionary( int capacity )
        {
            return new AppendingSortedList<T0, T1>( capacity, AllowDuplicates );
        }

        System.Collections.Generic.IDictionary<T0, T1> IDictionaryFactory<T0, T1>.CreateDictionary()
        {
            return CreateDictionary();
        }

        System.Collections.Generic.IDictionary<T0, T1> IDictionaryFactory<T0, T1>.CreateDictionary( int capacity )
        {
            return CreateDictionary( capacity );
        }

        /// <summary>
        /// Ensures that a dictionary will have at least a specified capacity.
        /// </summary>
        /// <param name="collection">A collection created by the current factory.</param>
        /// <param name="capacity">Desired capacity.</param>
        void IDictionaryFactory<T0,T1>.EnsureCapacity( System.Collections.Generic.IDictionary<T0,T1> collection, int capacity )
        {
            ((AppendingSortedList<T0,T1>)collection).Capacity = capacity;
        }



        System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<T0, T1>> ICollectionFactory<System.Collections.Generic.KeyValuePair<T0, T1>>.CreateCollection()
        {
            return CreateDictionary();
        }

        System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<T0, T1>> ICollectionFactory<System.Collections.Generic.KeyValuePair<T0, T1>>.CreateCollection(int capacity)
        {
            return CreateDictionary( capacity );
        }

        /// <summary>
        /// Ensures that a dictionary will have at least a specified capacity.
        /// </summary>
        /// <param name="collection">A collection created by the current factory.</param>
        /// <param name="capacity">Desired capacity.</param>
        void ICollectionFactory<System.Collections.Generic.KeyValuePair<T0, T1>>.EnsureCapacity(System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<T0, T1>> collection, int capacity)
        {
            ( (AppendingSortedList<T0, T1>) collection ).Capacity = capacity;
        }
    }
}
