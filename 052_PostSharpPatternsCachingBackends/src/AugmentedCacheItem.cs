using System;
using System.Runtime.Serialization;
using PostSharp.Patterns.Caching.Backends;
using PostSharp.Patterns.Caching.Implementation;
using PostSharp.Patterns.Caching.Serializers;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Caching.Backends.NCache
{
    /// <summary>
    /// Represents a cached value, augmented with a custom expiration property.
    /// </summary>
    [Serializable]
    [DataContract]
    [PSerializable]
    public class AugmentedCacheItem : SerializableCacheItem
    {
        public AugmentedCacheItem( CacheItem cacheItem, CacheItemConfiguration configuration )
            : base( cacheItem )
        {
            if ( configuration.AbsoluteExpiration.HasValue )
            {
                this.AbsoluteExpiration = DateTime.UtcNow + configuration.AbsoluteExpiration.Value;
            }
        }

        public DateTime? AbsoluteExpiration { get; }

        /// <summary>
        /// Determines whether the cached value is valid, i.e. whether the absolute expiration time has not elapsed.
        /// </summary>
        /// <returns><c>true</c> if the cached value is valid, otherwise <c>false</c>.</returns>
        public bool IsValid()
        {
            if ( this.AbsoluteExpiration.HasValue )
            {
                return DateTime.UtcNow < this.AbsoluteExpiration.Value;
            }
            else
            {
                return true;
            }
        }
    }
}
namespace PostSharp.Patterns.Caching.Backends.NCache
{
  using System;

  internal class DataContractAttribute : Attribute
  {
  }
}
