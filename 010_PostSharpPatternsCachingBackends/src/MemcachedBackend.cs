using Enyim.Caching;
using PostSharp.Patterns.Caching.API;
using System;
using Enyim.Caching.Memcached;


namespace PostSharp.Patterns.Caching.Backends.Memcached
{
    /// <summary>
    /// The Memcached back-end implementation of <see cref="CacheBackend"/>. 
    /// </summary>
    public class MemcachedBackend : CacheBackend
    {
        private readonly MemcachedClient cache;

        /// <summary>
        /// Initializes a new instance of <see cref="MemcachedBackend"/>.
        /// </summary>
        /// <param name="sectionName">The section name of memcached configuration provider.</param>
        public MemcachedBackend(string sectionName = null)
        {
            this.cache = sectionName == null ? new MemcachedClient() : new MemcachedClient( sectionName );
        }

        static void CheckUnsupportedFeatures( CacheItem item, CacheItemPolicy policy )
        {
            if ( item.Dependencies != null &&  item.Dependencies.Count > 0 )
                throw new NotSupportedException( "Dependencies are not supported" );

            if ( policy.Priority.HasValue )
                throw new NotSupportedException( "Priorities are not supported" );
        }


        /// <summary>
        /// When overridden, sets the value of a cache item. 
        /// </summary>
        /// <param name="item">The <see cref="CacheItem"/> to set (<see cref="CacheItem.Key"/> is that of the item to overwrite).</param>
        /// <param name="policy"></param>
        /// <remarks>
        /// The <see cref="CacheContainer"/> implements the actual thread-safety and serialization. This method is
        /// not supposed to be thread-safe. The back end implementation may throw an exception when an item with the same key
        /// already exists.
        /// </remarks>
        protected override void SetCheckedItem( CacheItem item, CacheItemPolicy policy )
        {
            CheckUnsupportedFeatures( item, policy );

            var key = item.Key;
            var value = (object) item;

            if ( policy.AbsoluteExpiration.HasValue )
                this.cache.Store( StoreMode.Set, key, value, policy.AbsoluteExpiration.Value.UtcDateTime );
            else if ( policy.SlidingExpirationOffset.HasValue )
                this.cache.Store( StoreMode.Set, key, (object) item, policy.SlidingExpirationOffset.Value );
            else
                this.cache.Store( StoreMode.Set, key, value );
        }


        /// <summary>
        /// When overridden in a derived class, determines whether a given key is already in the cache
        /// (without considering dependencies).
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public override bool ContainsKey( string key )
        {
            return this.cache.Get( key ) != null;
        }


        /// <summary>
        /// When overridden in a derived class, gets a <see cref="CacheItem"/> from its <see cref="CacheItem.Key"/>.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        /// <remarks>
        /// In this method, you don't have to take care of item expiration and dependency invalidation. The <see cref="TryGetValue"/>
        /// method does it.
        /// In other words, if this method returns a non-<c>null</c> value, do not assume that the item is still valid.
        /// </remarks>
        public override CacheItem GetItem( string key )
        {
            return this.cache.Get<CacheItem>( key );
        }


        /// <summary>
        /// When overridden in a derived class, removes a cache item. Dependencies are not removed.
        /// </summary>
        /// <param name="key">The <see cref="CacheItem.Key"/> of the item to remove.</param>
        /// <remarks>
        /// However, the method does not have to follow the dependencies. This is handled by the caller (the <see cref="CacheContainer"/> class.
        /// </remarks>
        public override void RemoveItem( string key )
        {
            this.cache.Remove( key );
        }


        /// <summary>
        /// When overridden in a derived class, removes the dependencies to a given item while 
        /// keeping the item in the cache.
        /// </summary>
        /// <param name="key"></param>
        /// <remarks>
        /// This method does not have to maintain the full dependency graph. Indeed, all recursive calls to this method will come
        /// from the <see cref="CacheContainer"/> class, which maintains its own graph of dependencies.
        /// </remarks>
        public override void InvalidateObjectDependency( string key )
        {
            throw new NotSupportedException( "Dependencies are not supported" );
        }
    }
}
