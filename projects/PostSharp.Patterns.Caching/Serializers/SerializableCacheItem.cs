using System;
using System.Linq;
using PostSharp.Patterns.Caching.Implementation;

namespace PostSharp.Patterns.Caching.Serializers
{
    /// <summary>
    /// The value and dependencies of a <see cref="CacheItem"/> in a form that serializers take, for backends that
    /// store items serialized.
    /// </summary>
    [Serializable]
    public class SerializableCacheItem
    {
        /// <summary>
        /// Initializes from a <see cref="CacheItem"/>.
        /// </summary>
        public SerializableCacheItem( CacheItem cacheItem )
        {
            this.Value = cacheItem.Value;
            this.Dependencies = cacheItem.Dependencies?.ToArray();
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public object Value { get; }

        /// <summary>
        /// Gets the keys the value depends on, or <c>null</c>.
        /// </summary>
        public string[] Dependencies { get; }
    }
}
