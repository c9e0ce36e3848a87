/*
 * Adapts the ASP.NET runtime cache to the caching backend contract. Each item is stored whole as a
 * CacheItem under its key. Each dependency key gets its own placeholder entry, so removing that
 * entry evicts the dependent items through a CacheDependency on the key. Expiration and priority
 * from the item configuration are translated on insert. The ASP.NET removal callback is mapped
 * back to the backend's removal reasons and reported as events.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Web;
using System.Web.Caching;
using PostSharp.Patterns.Caching.Implementation;
using CacheItemPriority = System.Web.Caching.CacheItemPriority;
using CacheItemRemovalReason = PostSharp.Patterns.Caching.API.CacheItemRemovalReason;


namespace PostSharp.Patterns.Caching.Backends.AspNetCache
{
    /// <summary>
    /// Implements a <see cref="ICachingBackend"/> based on .NET's <see cref="Cache"/>.
    /// </summary>
    public sealed class AspNetCachingBackend : CachingBackend
    {
        /// <summary>
        /// Placeholders for dependency keys are not removable, so memory pressure cannot evict them
        /// and, with them, every item that depends on them.
        /// </summary>
        private const CacheItemPriority objectDependencyCacheItemPriority = CacheItemPriority.NotRemovable;
        private readonly Cache cache;

        /// <summary>
        /// Initializes a new <see cref="AspNetCachingBackend"/> using the current ASP.NET cache.
        /// </summary>
        public AspNetCachingBackend()
        {
            this.cache = HttpRuntime.Cache;
        }

        /// <summary>
        /// Returns null when there are no dependencies, so Insert attaches none. Otherwise it makes
        /// sure each dependency key exists in the cache before building a CacheDependency on those
        /// keys, because ASP.NET treats a dependency on an absent key as already changed and would
        /// drop the new item at once.
        /// </summary>
        private CacheDependency CreateAndAddDependencies(IImmutableList<string> dependencies)
        {
            if (dependencies == null || dependencies.Count == 0)
            {
                return null;
            }

            foreach (var dependency in dependencies)
            {
                
                // A key that is already present, whether a placeholder or a real item, is left
                // untouched.
                if (this.cache.Get(dependency) == null)
                {
                    this.cache.Insert(dependency, "<dependency>", null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, objectDependencyCacheItemPriority, null);
                }
            }

            // Create a new cache dependency that does not include file dependencies.
            return new CacheDependency(new string[0], dependencies.ToArray());
        }

        /// <summary>
        /// Only null, Default and NotRemovable are mapped. Any other value reaches the throw, so
        /// SetItemCore fails for it.
        /// </summary>
        private static CacheItemPriority CreateCacheItemPriority(PostSharp.Patterns.Caching.API.CacheItemPriority? sourcePriority)
        {
            switch (sourcePriority)
            {
                case null:
                case PostSharp.Patterns.Caching.API.CacheItemPriority.Default:
                    return CacheItemPriority.Normal;
                case PostSharp.Patterns.Caching.API.CacheItemPriority.NotRemovable:
                    return CacheItemPriority.NotRemovable;
            }

            throw new NotSupportedException("Cache item priority is not supported.");

        }

        /// <inheritdoc/>
        protected override void SetItemCore(string key, CacheItem item)
        {
            CacheItemConfiguration configuration = item.Configuration;
            // The relative absolute expiration becomes a UTC point in time, e.g. 10 minutes set at
            // 12:00 UTC expires at 12:10 UTC. A null sliding expiration becomes
            // NoSlidingExpiration, and OnCacheItemRemoved is registered as the removal callback.
            this.cache.Insert(
                key,
                item,
                this.CreateAndAddDependencies(item.Dependencies),
                configuration.AbsoluteExpiration == null ? Cache.NoAbsoluteExpiration : (DateTime.UtcNow + configuration.AbsoluteExpiration.Value),
                configuration.SlidingExpiration ?? Cache.NoSlidingExpiration,
                CreateCacheItemPriority(configuration.Priority),
                this.OnCacheItemRemoved);
        }

        /// <summary>
        /// Invoked by ASP.NET whenever an entry inserted by SetItemCore leaves the cache.
        /// Underused, meaning a memory-pressure eviction, maps to Eviction, and unknown reasons map
        /// to Other.
        /// </summary>
        private void OnCacheItemRemoved(string key, object value, CacheItemRemovedReason reason)
        {
            
            CacheItem item = (CacheItem)value;
            CacheItemRemovalReason reasonName;
            switch (reason)
            {
                case CacheItemRemovedReason.DependencyChanged:
                    reasonName = CacheItemRemovalReason.Dependency;
                    break;
                case CacheItemRemovedReason.Expired:
                    reasonName = CacheItemRemovalReason.Expiration;
                    break;
                case CacheItemRemovedReason.Removed:
                    reasonName = CacheItemRemovalReason.Removal;
                    break;
                case CacheItemRemovedReason.Underused:
                    reasonName = CacheItemRemovalReason.Eviction;
                    break;
                default:
                    reasonName = CacheItemRemovalReason.Other;
                    break;
            }

            // Reports the removal through the base class, tagged with this backend's Id.
            this.OnItemRemoved(key, reasonName, this.Id);
        }

        /// <inheritdoc/>
        protected override bool ContainsItemCore(string key)
        {
            return this.cache.Get(key) != null;
        }

        /// <inheritdoc/>
        protected override CacheValue GetItemCore(string key, bool includeDependencies)
        {
            var item = (CacheItem)this.cache.Get(key);
            // A missing key yields null rather than an empty CacheValue.
            return item == null ? null : new CacheValue(item.Value, item.Dependencies);
        }

        /// <inheritdoc/>
        protected override void RemoveItemCore(string key)
        {
            this.cache.Remove(key);
        }

        /// <inheritdoc/>
        protected override void InvalidateDependencyCore(string key)
        {
            // Removing the placeholder under the dependency key makes ASP.NET evict every item
            // whose CacheDependency names it. Each of those evictions arrives in
            // OnCacheItemRemoved as DependencyChanged.
            this.RemoveItemCore(key);
        }

    

        /// <inheritdoc/>
        protected override void ClearCore()
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc/>
        protected override CachingBackendFeatures GetFeatures() => new Features();

        /// <summary>
        /// Advertises that Clear is unavailable, matching ClearCore throwing. It also advertises
        /// that removal events are raised through the callback.
        /// </summary>
        private class Features : CachingBackendFeatures
        {
            public override bool Clear => false;

            public override bool Events => true;
        }
    }
}
