#region Using Directives

using Microsoft.ApplicationServer.Caching;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;
using System;
using System.Collections.Generic;

#endregion

namespace PostSharp.Patterns.Caching.Backends.AppFabricCache
{
    /// <summary>
    /// An implementation of the <see cref="CacheBackend"/> that uses the Microsoft's AppFabric Cache.
    /// </summary>
    /// <remarks>
    /// Before use the AppFabric Cache has to be properly configured. As this is rather extensive topic, 
    /// please consult the product's documentation instead of this one.
    /// If the configuration files are not in the default locations you have to set the 
    /// Microsoft.ApplicationServer.Caching.AutoDetectSourceType application setting to "false" and
    /// if you want to use the backend to store properly the values stored as <see cref="CacheItemBuilder"/>
    /// you to set the option DataCacheForceSingleTypeSerialization to "true". 
    /// </remarks>
    public class AppFabricCacheBackend : CacheBackend
    {
        private readonly DataCache cache;
        private readonly string region;
        private static DataCacheFactory cacheFactory;

        /// <summary>
        /// Initializes a new AppFabricCacheBackend.
        /// </summary>
        /// <param name="cacheName">Name of the cache type as defined in the configuration files.
        /// If omitted the default cache type is used.</param>
        /// <param name="region">Name of the cache region to use. If omitted no named region will be used.</param>
        /// <remarks>
        /// The <see cref="DataCacheFactory"/> is re-used between different instances of the backend which means
        /// the configuration changes will not be reloaded. To force the reload use <see cref="DataCacheFactory.ExplicitClose"/> 
        /// method.
        /// </remarks>
        public AppFabricCacheBackend( string cacheName = null, string region = null )
        {
            if ( cacheFactory == null )
            {
                cacheFactory = new DataCacheFactory();
            }

            this.cache = cacheName == null ? cacheFactory.GetDefaultCache() : cacheFactory.GetCache( cacheName );

            this.region = region;
            if ( this.region != null )
            {
                this.cache.CreateRegion( this.region );
            }
        }

        private static void CheckUnsupportedPolicies( CacheItemPolicy policy )
        {
            if ( policy.Priority.HasValue )
            {
                throw new NotSupportedException( "Cache item priority is not supported." );
            }
        }

        private static TimeSpan? CreateTimeout( CacheItemPolicy policy )
        {
            if ( policy.AbsoluteExpiration.HasValue )
            {
                return policy.AbsoluteExpiration.Value - DateTimeOffset.Now;
            }
            else if ( policy.SlidingExpirationOffset.HasValue )
            {
                return policy.SlidingExpirationOffset.Value;
            }
            else
            {
                return null;
            }
        }

        private void CheckDependenciesOperation()
        {
            if ( region == null )
            {
                throw new InvalidOperationException( "It is possible to use object dependencies only when storing cached values in one region due to the tags usage limitation." );
            }
        }

        private IEnumerable<DataCacheTag> CreateTags( ICollection<CacheItemDependency> dependencies )
        {
            var tags = new List<DataCacheTag>( dependencies.Count );
            foreach ( var dependency in dependencies )
            {
                var objectDependency = dependency as ObjectDependency;
                if ( objectDependency == null )
                {
                    throw new NotSupportedException( string.Format( "The dependency type '{0}' is not supported.", dependency.GetType().Name ) );
                }

                tags.Add( new DataCacheTag( objectDependency.Key ) );
            }

            if ( tags.Count > 0 )
            {
                CheckDependenciesOperation();
            }

            return tags;
        }

        /// <inheritdoc /> 
        protected override void SetCheckedItem( CacheItem item, CacheItemPolicy policy )
        {
            CheckUnsupportedPolicies( policy );

            var timeout = CreateTimeout( policy );
            IEnumerable<DataCacheTag> tags = this.CreateTags( item.Dependencies );

            if ( region == null )
            {
                if ( timeout.HasValue )
                {
                    cache.Put( item.Key, item, timeout.Value );
                }
                else
                {
                    cache.Put( item.Key, item );
                }
            }
            else if ( timeout.HasValue )
            {
                cache.Put( item.Key, item, timeout.Value, tags, region );
            }
            else
            {
                cache.Put( item.Key, item, tags, region );
            }
        }

        /// <inheritdoc />
        public override bool ContainsKey( string key )
        {
            return ( region == null ? cache.Get( key ) : cache.Get( key, region ) ) != null;
        }

        /// <inheritdoc />
        public override CacheItem GetItem( string key )
        {
            return ( CacheItem ) ( region == null ? cache.Get( key ) : cache.Get( key, region ) );
        }

        /// <inheritdoc />
        public override void RemoveItem( string key )
        {
            if ( region == null )
            {
                this.cache.Remove( key );
            }
            else
            {
                this.cache.Remove( key, region );
            }
        }

        /// <inheritdoc />
        public override void InvalidateObjectDependency( string key )
        {
            CheckDependenciesOperation();

            foreach ( var item in cache.GetObjectsByTag( new DataCacheTag( key ), region ) )
            {
                this.RemoveItem( item.Key );
            }
        }
    }
}
