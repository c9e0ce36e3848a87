/*
 * Stores cached items in the ASP.NET runtime cache and turns the caching API's expiration,
 * priority and dependency settings into the arguments of Cache.Insert. Object dependencies become
 * placeholder entries keyed by the dependency key. Each stored item carries a CacheDependency on
 * those keys and on any file paths, so removing a placeholder through InvalidateObjectDependency
 * evicts the items that depend on it.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;
using CacheItemPriority = System.Web.Caching.CacheItemPriority;

namespace PostSharp.Patterns.Caching.Backends.AspNetCache
{
    /// <summary>
    /// An implementation of <see cref="CacheBackend"/> based on <see cref="System.Web.Caching.Cache"/>.
    /// </summary>
    public sealed class AspNetCacheBackend : CacheBackend
    {
        private const CacheItemPriority objectDependencyCacheItemPriority = CacheItemPriority.NotRemovable;
        private readonly Cache cache;

        public AspNetCacheBackend()
        {
            this.cache = HttpRuntime.Cache;
        }

        /// <summary>
        /// Sorts the dependencies into cache keys and file paths, then builds one CacheDependency
        /// over both. An unsupported dependency type throws before any placeholder is added.
        /// </summary>
        private CacheDependency CreateAndAddDependencies(IEnumerable<CacheItemDependency> dependencies)
        {
            List<string> objectDependencies = new List<string>();
            List<string> fileSystemDependencies = new List<string>();

            foreach (var dependency in dependencies)
            {
                if (dependency is ObjectDependency)
                {
                    objectDependencies.Add(((ObjectDependency) dependency).Key);
                }
                else if (dependency is FileSystemDependency)
                {
                    fileSystemDependencies.Add(((FileSystemDependency) dependency).Path);
                }
                else
                {
                    throw new NotSupportedException(string.Format("The dependency type '{0}' is not supported.",
                        dependency.GetType().Name));
                }
            }

            if (objectDependencies.Count > 0)
            {
                foreach (var objectDependency in objectDependencies)
                {
                    // Cache.Add leaves an existing placeholder as it is. The placeholder is added
                    // before the CacheDependency is built because a dependency on an absent key
                    // counts as already changed. NotRemovable keeps memory pressure from evicting
                    // it, which would also evict the items that depend on it.
                    this.cache.Add(objectDependency, Guid.Empty, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);
                }
            }

            return new CacheDependency(fileSystemDependencies.ToArray(), objectDependencies.ToArray());
        }

        /// <summary>
        /// A null priority and Default both map to Normal, NotRemovable maps to itself, and any
        /// other value throws.
        /// </summary>
        private static CacheItemPriority CreateCacheItemPriority(API.CacheItemPriority? sourcePriority)
        {
            switch (sourcePriority)
            {
                    case null:
                    case API.CacheItemPriority.Default:
                    return CacheItemPriority.Normal;
                    
                    case API.CacheItemPriority.NotRemovable:
                    return CacheItemPriority.NotRemovable;

                default:
                    throw new NotSupportedException("Cache item priority is not supported.");
            }
        }

        protected override void SetCheckedItem(CacheItem item, CacheItemPolicy policy)
        {
            // The CacheItem itself is the stored value, which GetItem casts back. A null
            // expiration or sliding offset means the item never expires on that basis.
            this.cache.Insert(item.Key, item, this.CreateAndAddDependencies(item.Dependencies),
                policy.AbsoluteExpiration != null ? policy.AbsoluteExpiration.Value.UtcDateTime : Cache.NoAbsoluteExpiration,
                policy.SlidingExpirationOffset ?? Cache.NoSlidingExpiration, 
                CreateCacheItemPriority(policy.Priority), null);
        }

        public override bool ContainsKey(string key)
        {
            // Get returns null for keys that are absent or have already expired.
            return this.cache.Get(key) != null;
        }

        public override CacheItem GetItem(string key)
        {
            return (CacheItem) cache.Get(key);
        }

        public override void RemoveItem(string key)
        {
            this.cache.Remove(key);
        }

        public override void InvalidateObjectDependency(string key)
        {
            // Removing the placeholder entry makes ASP.NET evict every item whose CacheDependency
            // names this key.
            this.RemoveItem(key);
        }
    }
}
