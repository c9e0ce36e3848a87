using System;
using System.Collections.Immutable;
using System.Linq;
using System.Web;
using System.Web.Caching;
using PostSharp.Patterns.Caching.Implementation;
using CacheItemPriority = System.Web.Caching.CacheItemPriority;


namespace PostSharp.Patterns.Caching.Backends.AspNetCache
{
    /// <summary>
    /// Implements a <see cref="ICachingBackend"/> based on .NET's <see cref="Cache"/>.
    /// </summary>
    public sealed class AspNetCachingBackend : CachingBackend
    {
        private const CacheItemPriority objectDependencyCacheItemPriority = CacheItemPriority.NotRemovable;
        private readonly Cache cache;

        /// <summary>
        /// Initializes a new <see cref="AspNetCachingBackend"/> using the current ASP.NET cache.
        /// </summary>
        public AspNetCachingBackend()
        {
            this.cache = HttpRuntime.Cache;
        }

        private CacheDependency CreateAndAddDependencies(IImmutableList<string> dependencies)
        {
            if (dependencies == null || dependencies.Count == 0)
            {
                return null;
            }

            foreach (var dependency in dependencies)
            {
                
                if (this.cache.Get(dependency) == null)
                {
                    this.cache.Insert(dependency, "<dependency>", null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, objectDependencyCacheItemPriority, null);
                }
            }

            // Create a new cache dependency that does not include file dependencies.
            return new CacheDependency(new string[0], dependencies.ToArray());
        }

        private static CacheItemPriority CreateCacheItemPriority(PostSharp.Patterns.Caching.Implementation.CacheItemPriority? sourcePriority)
        {
            switch (sourcePriority)
            {
                case null:
                case PostSharp.Patterns.Caching.Implementation.CacheItemPriority.Normal:
                    return CacheItemPriority.Normal;
                case PostSharp.Patterns.Caching.Implementation.CacheItemPriority.NotRemovable:
                    return CacheItemPriority.NotRemovable;
            }

            throw new NotSupportedException("Cache item priority is not supported.");

        }

        /// <inheritdoc/>
        protected override void SetItemCore(string key, CacheItem item, CacheItemConfiguration configuration)
        {
            this.cache.Insert(
                key,
                item,
                this.CreateAndAddDependencies(item.Dependencies),
                configuration.AbsoluteExpiration == null ? Cache.NoAbsoluteExpiration : (DateTime.UtcNow + configuration.AbsoluteExpiration.Value),
                configuration.SlidingExpirationOffset ?? Cache.NoSlidingExpiration,
                CreateCacheItemPriority(configuration.Priority),
                this.OnCacheItemRemoved);
        }

        private void OnCacheItemRemoved(string key, object value, CacheItemRemovedReason reason)
        {
            
            CacheItem item = (CacheItem)value;
            CacheItemRemovalReason reasonName;
            switch (reason)
            {
                case CacheItemRemovedReason.DependencyChanged:
                    reasonName = CacheItemRemovalReason.DependencyModified;
                    break;
                case CacheItemRemovedReason.Expired:
                    reasonName = CacheItemRemovalReason.Expired;
                    break;
                case CacheItemRemovedReason.Removed:
                    reasonName = CacheItemRemovalReason.Explicit;
                    break;
                case CacheItemRemovedReason.Underused:
                    reasonName = CacheItemRemovalReason.Memory;
                    break;
                default:
                    reasonName = CacheItemRemovalReason.Unknown;
                    break;
            }

            base.OnCacheItemRemoved(this, new CacheItemRemovedEventArgs(key, item, reasonName, this));
        }

        /// <inheritdoc/>
        protected override bool ContainsKeyCore(string key)
        {
            return this.cache.Get(key) != null;
        }

        /// <inheritdoc/>
        protected override CacheItem GetItemCore(string key)
        {
            return (CacheItem)this.cache.Get(key);
        }

        /// <inheritdoc/>
        protected override void RemoveItemCore(string key)
        {
            this.cache.Remove(key);
        }

        /// <inheritdoc/>
        protected override void InvalidateDependencyCore(string key)
        {
            this.RemoveItemCore(key);
        }

    

        /// <inheritdoc/>
        protected override void ClearCore()
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc/>
        public override bool IsClearSupported => false;
    }
}
