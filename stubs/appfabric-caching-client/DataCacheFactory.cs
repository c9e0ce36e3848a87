// Stands in for Microsoft.ApplicationServer.Caching.DataCacheFactory of the Windows Server AppFabric caching client
// (not served; the AppFabric cache cluster runs on Windows only). In place of the cluster, the named caches live in
// this process and are shared by every factory, as the cluster's caches are shared by every client.
using System.Collections.Concurrent;

namespace Microsoft.ApplicationServer.Caching
{
    /// <summary>
    /// Gives the caches of the cluster.
    /// </summary>
    public sealed class DataCacheFactory
    {
        private const string defaultCacheName = "default";
        private static readonly ConcurrentDictionary<string, DataCache> caches = new ConcurrentDictionary<string, DataCache>();

        /// <summary>
        /// Gets the cache named <c>default</c>.
        /// </summary>
        public DataCache GetDefaultCache() => this.GetCache( defaultCacheName );

        /// <summary>
        /// Gets a named cache.
        /// </summary>
        public DataCache GetCache( string cacheName ) => caches.GetOrAdd( cacheName, name => new DataCache() );
    }
}
