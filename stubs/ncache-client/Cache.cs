// Stands in for the cache of the NCache client (a vendor product, not served; its cache server can't be had here),
// namespace Alachisoft.NCache.Web.Caching: Cache (kept in this process), NCache.InitializeCache, the events and the
// callbacks, with the members the NCache backend calls. Items expire (absolute or sliding) when they are next
// touched, items with a KeyDependency go when one of their keys changes, and every removal is reported to the
// registered callbacks, with its reason, after the cache's lock is released.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alachisoft.NCache.Runtime.Dependencies;
using Alachisoft.NCache.Runtime.Events;

namespace Alachisoft.NCache.Web.Caching
{
    /// <summary>
    /// Why an item left the cache.
    /// </summary>
    public enum CacheItemRemovedReason
    {
        Removed,
        Expired,
        Underused,
        DependencyChanged
    }

    /// <summary>
    /// How a write reaches a backing data source: <see cref="None"/> leaves it alone.
    /// </summary>
    public enum DSWriteOption
    {
        None
    }

    /// <summary>
    /// Receives a cache event for a key.
    /// </summary>
    public delegate void CacheDataNotificationCallback( string key, CacheEventArg eventArgs );

    /// <summary>
    /// Called when an asynchronous removal is over.
    /// </summary>
    public delegate void AsyncItemRemovedCallback( string key, object result );

    /// <summary>
    /// Called when a removal is written through to the data source.
    /// </summary>
    public delegate void DataSourceItemsRemovedCallback( IDictionary<string, object> result );

    /// <summary>
    /// Called when an asynchronous clear is over.
    /// </summary>
    public delegate void AsyncCacheClearedCallback( object result );

    /// <summary>
    /// The data of a cache event.
    /// </summary>
    public sealed class CacheEventArg : EventArgs
    {
        internal CacheEventArg( CacheItemRemovedReason reason )
        {
            this.CacheItemRemovedReason = reason;
        }

        /// <summary>
        /// Gets why the item was removed.
        /// </summary>
        public CacheItemRemovedReason CacheItemRemovedReason { get; }
    }

    /// <summary>
    /// The registration of a callback, to unregister it.
    /// </summary>
    public sealed class CacheEventDescriptor
    {
        internal CacheEventDescriptor( CacheDataNotificationCallback callback )
        {
            this.Callback = callback;
        }

        internal CacheDataNotificationCallback Callback { get; }
    }

    /// <summary>
    /// Opens caches.
    /// </summary>
    public static class NCache
    {
        /// <summary>
        /// Opens a connection to a cache; every connection to one cache sees the same items.
        /// </summary>
        public static Cache InitializeCache( string cacheId ) => new Cache( Cache.Store.Get( cacheId ) );
    }

    /// <summary>
    /// A connection to a cache.
    /// </summary>
    public sealed class Cache : IDisposable
    {
        private readonly Store store;
        private bool disposed;

        internal Cache( Store store )
        {
            this.store = store;
        }

        /// <summary>
        /// Registers a callback for removals.
        /// </summary>
        public CacheEventDescriptor RegisterCacheNotification( CacheDataNotificationCallback callback, EventType eventType, EventDataFilter filter )
        {
            var descriptor = new CacheEventDescriptor( callback );
            lock ( this.store )
            {
                this.store.Listeners.Add( descriptor );
            }

            return descriptor;
        }

        /// <summary>
        /// Unregisters a callback.
        /// </summary>
        public void UnRegisterCacheNotification( CacheEventDescriptor descriptor )
        {
            lock ( this.store )
            {
                this.store.Listeners.Remove( descriptor );
            }
        }

        /// <summary>
        /// Adds or replaces an item.
        /// </summary>
        public void Insert( string key, CacheItem item )
        {
            this.Run( removed =>
            {
                this.store.Items[key] = new Entry( item );
                this.store.RemoveDependents( key, removed );
            } );
        }

        /// <summary>
        /// Gets whether a key is in the cache.
        /// </summary>
        public bool Contains( string key ) => this.Run( removed => this.store.GetLive( key, removed, touch: false ) != null );

        /// <summary>
        /// Gets the item of a key, or <c>null</c>.
        /// </summary>
        public CacheItem GetCacheItem( string key ) => this.Run( removed => this.store.GetLive( key, removed, touch: true )?.Item );

        /// <summary>
        /// Removes an item; returns its value, or <c>null</c>.
        /// </summary>
        public object Remove( string key ) => this.Run( removed => this.store.Remove( key, CacheItemRemovedReason.Removed, removed )?.Item.Value );

        /// <summary>
        /// Removes an item in the background and calls <paramref name="onRemoved"/> when done.
        /// </summary>
        public void RemoveAsync( string key, AsyncItemRemovedCallback onRemoved, DSWriteOption writeOption, string providerName, DataSourceItemsRemovedCallback onDataSourceItemsRemoved )
        {
            this.CheckNotDisposed();
            Task.Run( () => onRemoved?.Invoke( key, this.Remove( key ) ) );
        }

        /// <summary>
        /// Removes every item.
        /// </summary>
        public void Clear() => this.Run( removed => { this.store.Items.Clear(); } );

        /// <summary>
        /// Removes every item in the background and calls <paramref name="onCleared"/> when done.
        /// </summary>
        public void ClearAsync( AsyncCacheClearedCallback onCleared )
        {
            this.CheckNotDisposed();
            Task.Run( () =>
            {
                this.Clear();
                onCleared?.Invoke( null );
            } );
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Dispose() => this.disposed = true;

        private void CheckNotDisposed()
        {
            if ( this.disposed )
            {
                throw new ObjectDisposedException( nameof(Cache) );
            }
        }

        // Runs an operation under the store's lock, then reports the items it removed.
        private void Run( Action<List<KeyValuePair<string, CacheItemRemovedReason>>> operation )
            => this.Run( removed =>
            {
                operation( removed );
                return true;
            } );

        private T Run<T>( Func<List<KeyValuePair<string, CacheItemRemovedReason>>, T> operation )
        {
            this.CheckNotDisposed();
            var removed = new List<KeyValuePair<string, CacheItemRemovedReason>>();
            T result;
            CacheEventDescriptor[] listeners;
            lock ( this.store )
            {
                result = operation( removed );
                listeners = this.store.Listeners.ToArray();
            }

            foreach ( var item in removed )
            {
                foreach ( var listener in listeners )
                {
                    listener.Callback( item.Key, new CacheEventArg( item.Value ) );
                }
            }

            return result;
        }

        internal sealed class Entry
        {
            public Entry( CacheItem item )
            {
                this.Item = item;
                this.LastAccess = DateTime.UtcNow;
            }

            public CacheItem Item { get; }

            public DateTime LastAccess { get; set; }

            public bool IsExpired
                => DateTime.UtcNow >= this.Item.AbsoluteExpiration
                   || ( this.Item.SlidingExpiration > TimeSpan.Zero && DateTime.UtcNow >= this.LastAccess + this.Item.SlidingExpiration );
        }

        // The items of one cache, shared by its connections.
        internal sealed class Store
        {
            private static readonly Dictionary<string, Store> stores = new Dictionary<string, Store>();

            public readonly Dictionary<string, Entry> Items = new Dictionary<string, Entry>();
            public readonly List<CacheEventDescriptor> Listeners = new List<CacheEventDescriptor>();

            public static Store Get( string cacheId )
            {
                lock ( stores )
                {
                    if ( !stores.TryGetValue( cacheId, out var store ) )
                    {
                        stores.Add( cacheId, store = new Store() );
                    }

                    return store;
                }
            }

            public Entry GetLive( string key, List<KeyValuePair<string, CacheItemRemovedReason>> removed, bool touch )
            {
                if ( !this.Items.TryGetValue( key, out var entry ) )
                {
                    return null;
                }

                if ( entry.IsExpired )
                {
                    this.Remove( key, CacheItemRemovedReason.Expired, removed );
                    return null;
                }

                if ( touch )
                {
                    entry.LastAccess = DateTime.UtcNow;
                }

                return entry;
            }

            public Entry Remove( string key, CacheItemRemovedReason reason, List<KeyValuePair<string, CacheItemRemovedReason>> removed )
            {
                if ( !this.Items.TryGetValue( key, out var entry ) )
                {
                    return null;
                }

                this.Items.Remove( key );
                removed.Add( new KeyValuePair<string, CacheItemRemovedReason>( key, reason ) );

                this.RemoveDependents( key, removed );
                return entry;
            }

            // Removes the items that have a key dependency on a changed key.
            public void RemoveDependents( string key, List<KeyValuePair<string, CacheItemRemovedReason>> removed )
            {
                var dependents = this.Items
                                     .Where( e => e.Value.Item.Dependency is KeyDependency dependency && dependency.CacheKeys.Contains( key ) )
                                     .Select( e => e.Key )
                                     .ToList();

                foreach ( string dependent in dependents )
                {
                    this.Remove( dependent, CacheItemRemovedReason.DependencyChanged, removed );
                }
            }
        }
    }
}
