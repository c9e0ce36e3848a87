using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;

namespace PostSharp.Patterns.Caching.Implementation
{
    /// <summary>
    /// Base of the newer backends, which implement the <c>…Core</c> methods. It is a <see cref="CacheBackend"/>:
    /// the older API's calls (<see cref="CacheBackend.SetItem"/>, <see cref="GetItem"/>, <see cref="ContainsKey"/>,
    /// <see cref="RemoveItem"/>, <see cref="InvalidateObjectDependency"/>) are carried out by the <c>…Core</c>
    /// methods, and the removals that a backend reports (<see cref="OnItemRemoved"/>) raise
    /// <see cref="CacheBackend.CacheItemRemoved"/>.
    /// </summary>
    /// <remarks>
    /// The stored <see cref="CacheItem"/> holds the older API's item as its value, the keys of its object
    /// dependencies, and its expiration and priority.
    /// </remarks>
    public abstract class CachingBackend : CacheBackend
    {
        /// <summary>
        /// Gets the identity of this backend instance, given with the removals it reports.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>
        /// Gets the operations that the backend supports.
        /// </summary>
        protected virtual CachingBackendFeatures GetFeatures() => new CachingBackendFeatures();

        /// <inheritdoc />
        protected override void SetCheckedItem( API.CacheItem item, CacheItemPolicy policy )
        {
            var configuration = new CacheItemConfiguration
            {
                AbsoluteExpiration = policy.AbsoluteExpiration - DateTimeOffset.Now,
                SlidingExpiration = policy.SlidingExpirationOffset,
                Priority = policy.Priority ?? CacheItemPriority.Default
            };

            ImmutableList<string> dependencies = item.Dependencies?.Select( GetDependencyKey ).ToImmutableList();

            this.SetItemCore( item.Key, new CacheItem( item, dependencies, configuration ) );
        }

        private static string GetDependencyKey( CacheItemDependency dependency )
        {
            if ( dependency is ObjectDependency objectDependency )
            {
                return objectDependency.Key;
            }

            throw new NotSupportedException( $"The dependency type '{dependency.GetType().Name}' is not supported." );
        }

        /// <inheritdoc />
        public override bool ContainsKey( string key ) => this.ContainsItemCore( key );

        /// <inheritdoc />
        public override API.CacheItem GetItem( string key ) => (API.CacheItem) this.GetItemCore( key, false )?.Value;

        /// <inheritdoc />
        public override void RemoveItem( string key ) => this.RemoveItemCore( key );

        /// <inheritdoc />
        public override void InvalidateObjectDependency( string key ) => this.InvalidateDependencyCore( key );

        /// <summary>
        /// Removes every item, if the backend supports it (<see cref="CachingBackendFeatures.Clear"/>).
        /// </summary>
        public void Clear()
        {
            if ( !this.GetFeatures().Clear )
            {
                throw new NotSupportedException( $"{this.GetType().Name} cannot clear the cache." );
            }

            this.ClearCore();
        }

        /// <inheritdoc />
        public override void Dispose() => this.DisposeCore();

        /// <summary>
        /// Reports that the backend removed an item (raises <see cref="CacheBackend.CacheItemRemoved"/>).
        /// </summary>
        /// <param name="key">The key of the item.</param>
        /// <param name="reason">Why it was removed.</param>
        /// <param name="sourceId">The <see cref="Id"/> of the backend that removed it.</param>
        protected void OnItemRemoved( string key, CacheItemRemovalReason reason, Guid sourceId )
        {
            this.OnCacheItemRemoved( new CacheItemRemovedArguments { CacheItem = new API.CacheItem { Key = key }, RemovalReason = reason, SourceBackend = this } );
        }

        /// <summary>
        /// Stores an item under a key, replacing the item of that key.
        /// </summary>
        protected abstract void SetItemCore( string key, CacheItem item );

        /// <summary>
        /// Gets whether an item of a given key is in the cache.
        /// </summary>
        protected abstract bool ContainsItemCore( string key );

        /// <summary>
        /// Gets the value of an item and, when <paramref name="includeDependencies"/>, the keys it depends on;
        /// <c>null</c> if the key is not in the cache.
        /// </summary>
        protected abstract CacheValue GetItemCore( string key, bool includeDependencies );

        /// <summary>
        /// Removes an item.
        /// </summary>
        protected abstract void RemoveItemCore( string key );

        /// <summary>
        /// Removes the items that depend on a key.
        /// </summary>
        protected abstract void InvalidateDependencyCore( string key );

        /// <summary>
        /// Gets whether some item depends on a key.
        /// </summary>
        protected virtual bool ContainsDependencyCore( string key ) => throw new NotSupportedException();

        /// <summary>
        /// Removes every item.
        /// </summary>
        protected abstract void ClearCore();

        /// <summary>
        /// Releases the backend's resources.
        /// </summary>
        protected virtual void DisposeCore()
        {
        }

        /// <summary>
        /// Releases the backend's resources asynchronously.
        /// </summary>
        protected virtual Task DisposeAsyncCore( CancellationToken cancellationToken ) => Task.CompletedTask;

        /// <summary>
        /// Removes every item asynchronously.
        /// </summary>
        protected virtual Task ClearAsyncCore( CancellationToken cancellationToken )
        {
            this.ClearCore();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes the items that depend on a key, asynchronously.
        /// </summary>
        protected virtual Task InvalidateDependencyAsyncCore( string key, CancellationToken cancellationToken )
        {
            this.InvalidateDependencyCore( key );
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes an item asynchronously.
        /// </summary>
        protected virtual Task RemoveItemAsyncCore( string key, CancellationToken cancellationToken )
        {
            this.RemoveItemCore( key );
            return Task.CompletedTask;
        }
    }
}
