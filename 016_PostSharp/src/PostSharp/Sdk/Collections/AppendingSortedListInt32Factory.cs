#region Using Directives

using System;

#endregion

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// Factory of appending sorted lists.
    /// </summary>
    /// <typeparam name="T0">Type of the values.</typeparam>
    public sealed class AppendingSortedListInt32Factory<T0> : ICollectionFactory<System.Collections.Generic.KeyValuePair<int, T0>>
        where T0 : class
    {
        /// <summary>
        /// Flag to indicate whether duplicates are allowed.
        /// </summary>
        private readonly bool AllowDuplicates;

        /// <summary>
        /// Instance for a factory of sorted lists that do not allow duplicates.
        /// </summary>
        public static readonly AppendingSortedListInt32Factory<T0> NoDuplicateInstance = new AppendingSortedListInt32Factory<T0>( false );

        /// <summary>
        /// Instance for a factory of sorted lists that allow duplicates.
        /// </summary>
        public static readonly AppendingSortedListInt32Factory<T0> AllowDuplicatesInstance = new AppendingSortedListInt32Factory<T0>( true );

        private AppendingSortedListInt32Factory( bool allowDuplicates )
        {
            this.AllowDuplicates = allowDuplicates;
        }

        /// <summary>
        /// Creates a dictionary.
        /// </summary>
        /// <returns>A new dictionary.</returns>
        private AppendingSortedListInt32<T0> CreateDictionary()
        {
            return new AppendingSortedListInt32<T0>( AllowDuplicates );
        }

        /// <summary>
        /// Creates a dictionary.
        /// </summary>
        /// <param name="capacity">Initiali value of the capacity of the dictionary.</param>
        /// <returns>A new dictionary.</returns>
        private AppendingSortedListInt32<T0> CreateDictionary( int capacity )
        {
            return new AppendingSortedListInt32<T0>( capacity, AllowDuplicates );
        }

        System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<int, T0>> ICollectionFactory<System.Collections.Generic.KeyValuePair<int, T0>>.CreateCollection()
        {
            return CreateDictionary();
        }

        System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<int, T0>> ICollectionFactory<System.Collections.Generic.KeyValuePair<int, T0>>.CreateCollection(int capacity)
        {
            return CreateDictionary( capacity );
        }


        void ICollectionFactory<System.Collections.Generic.KeyValuePair<int, T0>>.EnsureCapacity(System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<int, T0>> collection, int capacity)
        {
            ( (AppendingSortedListInt32<T0>) collection ).Capacity = capacity;
        }
    }
}
