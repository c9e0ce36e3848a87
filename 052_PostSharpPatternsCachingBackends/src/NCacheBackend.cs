/*
 * Adapts an NCache cache to the PostSharp caching backend contract. It turns each item's
 * configuration into an NCache cache item, and it turns NCache removal notifications into backend
 * removal events. The constructor subscribes to item-removed notifications. Disposal drops that
 * subscription and then disposes the wrapped cache, so the backend owns the cache it is given.
 * Values pass through the overridable Serialize and Deserialize hooks on the way in and out. Every
 * dependency operation throws NotSupportedException, in line with the Features class, which
 * reports events but no dependencies.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Runtime.Dependencies;
using Alachisoft.NCache.Runtime.Events;
using Alachisoft.NCache.Web.Caching;
using PostSharp.Patterns.Caching.Implementation;
using CacheItem = PostSharp.Patterns.Caching.Implementation.CacheItem;
using CacheItemPriority = PostSharp.Patterns.Caching.API.CacheItemPriority;
using CacheItemRemovedReason = PostSharp.Patterns.Caching.API.CacheItemRemovalReason;

namespace PostSharp.Patterns.Caching.Backends.NCache
{
    public class NCacheBackend : CachingBackend
    {
        private readonly Cache cache;
        /// <summary>
        /// Handle from the notification registration; DisposeImpl sets it to null after
        /// unregistering, so a repeated dispose skips the unregister call.
        /// </summary>
        private CacheEventDescriptor cacheEventDescriptor;
        private const DSWriteOption writeOptions = DSWriteOption.None;

        public NCacheBackend( Cache cache )
        {
            this.cache = cache;
            // The subscription starts in the constructor, so removal callbacks can arrive as soon
            // as construction finishes, for removals made by this backend or by anything else
            // using the cache.
            this.cacheEventDescriptor = this.cache.RegisterCacheNotification( this.OnCacheNotification, EventType.ItemRemoved, EventDataFilter.None );
        }

        protected override CachingBackendFeatures GetFeatures()
        {
            return new NCacheBackend.Features();
        }

        private void OnCacheNotification( string key, CacheEventArg cacheEventArgs )
        {
            CacheItemRemovedReason cacheItemRemovedReason;
            // Maps NCache reasons onto the PostSharp reasons, e.g. Underused becomes Eviction; any
            // reason not listed here is reported as Other.
            switch ( cacheEventArgs.CacheItemRemovedReason )
            {
                case Alachisoft.NCache.Web.Caching.CacheItemRemovedReason.Removed:
                    cacheItemRemovedReason = CacheItemRemovedReason.Removal;
                    break;
                case Alachisoft.NCache.Web.Caching.CacheItemRemovedReason.Expired:
                    cacheItemRemovedReason = CacheItemRemovedReason.Expiration;
                    break;
                case Alachisoft.NCache.Web.Caching.CacheItemRemovedReason.Underused:
                    cacheItemRemovedReason = CacheItemRemovedReason.Eviction;
                    break;
                case Alachisoft.NCache.Web.Caching.CacheItemRemovedReason.DependencyChanged:
                    cacheItemRemovedReason = CacheItemRemovedReason.Dependency;
                    break;
                default:
                    cacheItemRemovedReason = CacheItemRemovedReason.Other;
                    break;
            }
            // Passes this backend's Id along with the key and the mapped reason.
            this.OnItemRemoved( key, cacheItemRemovedReason, this.Id );
        }

        /// <summary>
        /// Identity by default; an override should be paired with Deserialize, because values
        /// written by SetItemCore are read back through Deserialize in GetItemCore.
        /// </summary>
        protected virtual object Serialize( object value )
        {
            return value;
        }

        protected virtual object Deserialize( object value )
        {
            return value;
        }

        protected override void SetItemCore( string key, CacheItem item )
        {
            var newItem = new Alachisoft.NCache.Web.Caching.CacheItem( Serialize( item.Value ) );

            // When Configuration is null, the NCache item keeps its own default expiration and
            // priority.
            if ( item.Configuration != null )
            {
                if ( item.Configuration.AbsoluteExpiration.HasValue )
                {
                    // The relative expiration is fixed as an absolute UTC time at insert, e.g. a
                    // 10-minute setting stored at 12:00 UTC expires at 12:10 UTC. If both are set,
                    // absolute wins and the sliding expiration is ignored.
                    newItem.AbsoluteExpiration = DateTime.UtcNow + item.Configuration.AbsoluteExpiration.Value;
                }
                else if ( item.Configuration.SlidingExpiration.HasValue )
                {
                    newItem.SlidingExpiration = item.Configuration.SlidingExpiration.Value;
                }

                // Only Default and NotRemovable have NCache counterparts; any other priority
                // throws before anything is written to the cache.
                switch ( item.Configuration.Priority )
                {
                    case CacheItemPriority.Default:
                        newItem.Priority = Alachisoft.NCache.Runtime.CacheItemPriority.Default;
                        break;

                    case CacheItemPriority.NotRemovable:
                        newItem.Priority = Alachisoft.NCache.Runtime.CacheItemPriority.NotRemovable;
                        break;

                    default:
                        throw new NotSupportedException( $"The cache item priority '{item.Configuration.Priority}' is not supported." );

                }
            }

            // Checked before Insert, so an item that carries dependencies is rejected without
            // being stored.
            if ( item.Dependencies != null && item.Dependencies.Count > 0 )
            {
                throw new NotSupportedException( $"Dependencies are not supported by {nameof( NCacheBackend )}." );
            }

            // Insert adds the key or overwrites an existing entry under it.
            this.cache.Insert( key, newItem );
        }

        protected override bool ContainsItemCore( string key )
        {
            return this.cache.Contains( key );
        }

        protected override CacheValue GetItemCore( string key, bool includeDependencies )
        {
            Alachisoft.NCache.Web.Caching.CacheItem item = this.cache.GetCacheItem( key );
            // A missing key gives null, which tells the base class there was no cached value.
            if ( item == null )
                return null;

            ImmutableList<string> dependencies = null;

            // Only a KeyDependency supplies dependency keys; any other dependency, or none, leaves
            // the list null.
            var keyDependency = item.Dependency as KeyDependency;
            if ( keyDependency != null )
            {
                dependencies = keyDependency.CacheKeys.ToImmutableList();
            }

            return new CacheValue( Deserialize( item.Value ), dependencies );
        }

        protected override void InvalidateDependencyCore( string key )
        {
            throw new NotSupportedException( $"Dependencies are not supported by {nameof( NCacheBackend )}." );
        }

        protected override bool ContainsDependencyCore( string key )
        {
            throw new NotSupportedException( $"Dependencies are not supported by {nameof( NCacheBackend )}." );
        }

        protected override void DisposeCore()
        {
            this.DisposeImpl();

            base.DisposeCore();
        }

        protected override Task DisposeAsyncCore( CancellationToken cancellationToken )
        {
            this.DisposeImpl();

            return base.DisposeAsyncCore( cancellationToken );
        }

        /// <summary>
        /// Shared by the sync and async dispose paths so both release the subscription and the
        /// cache the same way.
        /// </summary>
        private void DisposeImpl()
        {
            if ( this.cacheEventDescriptor != null )
            {
                this.cache.UnRegisterCacheNotification( this.cacheEventDescriptor );
                this.cacheEventDescriptor = null;
            }

            // Disposes the cache passed to the constructor, so callers must not keep using that
            // instance afterwards.
            this.cache.Dispose();
        }

        protected override void ClearCore()
        {
            this.cache.Clear();
        }

        protected override Task ClearAsyncCore( CancellationToken cancellationToken )
        {
            TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();

            // The returned task completes only when NCache invokes the clear callback, and its
            // result is always true.
            this.cache.ClearAsync( (v) => task.SetResult( true ) );

            return task.Task;
        }


        protected override Task InvalidateDependencyAsyncCore( string key, CancellationToken cancellationToken )
        {
            throw new NotSupportedException( $"Dependencies are not supported by {nameof( NCacheBackend )}." );
        }


        protected override Task RemoveItemAsyncCore( string key, CancellationToken cancellationToken )
        {
            TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();

            // Same callback-to-task pattern as ClearAsyncCore; the removal is sent with
            // DSWriteOption.None and a null provider name and data-source callback.
            this.cache.RemoveAsync( key, new AsyncItemRemovedCallback( (k, v) => task.SetResult( true ) ), writeOptions, (string)null, (DataSourceItemsRemovedCallback)null );

            return task.Task;
        }

        protected override void RemoveItemCore( string key )
        {
            this.cache.Remove( key );
        }

        /// <summary>
        /// Lets the base class know this backend raises removal events but offers no dependency
        /// support.
        /// </summary>
        private class Features : CachingBackendFeatures
        {
            public override bool Events
            {
                get
                {
                    return true;
                }
            }

            public override bool Dependencies
            {
                get
                {
                    return false;
                }
            }
        }
    }
}
