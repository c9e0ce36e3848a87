using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
    public class DictionaryFactory<K, V> : IDictionaryFactory<K, V>, ICollectionFactory<KeyValuePair<K, V>>
    {
        /// <summary>
        /// Default comes from the private constructor, so its Comparer stays null. Dictionary then
        /// falls back to the key type's default equality comparer.
        /// </summary>
        public static readonly DictionaryFactory<K, V> Default = new DictionaryFactory<K, V>();

        public IEqualityComparer<K> Comparer { get; private set; }

        /// <summary>
        /// Every creation method below ends here, so a subclass that overrides this one method
        /// changes what all four Create methods return.
        /// </summary>
        protected virtual Dictionary<K, V> CreateDictionaryImpl( int capacity )
        {
            return new Dictionary<K, V>( capacity, this.Comparer );
        }        
        
        DictionaryFactory()
        {}

        public DictionaryFactory(IEqualityComparer<K> comparer)
        {
            this.Comparer = comparer;
        }

      
        public IDictionary<K, V> CreateDictionary()
        {            
            // Both parameterless creators request capacity 0, which leaves the dictionary to grow
            // on demand.
            return this.CreateDictionaryImpl( 0 );
        }

        public IDictionary<K, V> CreateDictionary( int capacity )
        {
            return this.CreateDictionaryImpl( capacity );
        }

        public void EnsureCapacity(IDictionary<K, V> dictionary, int capacity)
        {
        }

        public ICollection<KeyValuePair<K, V>> CreateCollection()
        {
            // The dictionary is returned as a collection of key/value pairs, so it is the same
            // object type that CreateDictionary produces.
            return this.CreateDictionary();
        }

        public ICollection<KeyValuePair<K, V>> CreateCollection( int capacity )
        {
            return this.CreateDictionary( capacity );
        }

        public void EnsureCapacity(ICollection<KeyValuePair<K, V>> collection, int capacity)
        {
        }
    }
}
