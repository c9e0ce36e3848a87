/*
 * Exercises the Redis caching backends against a live server. Each test instance opens one
 * invalidating backend from the configured connection string and disposes it afterwards. Every key
 * it writes starts with a fresh random prefix, so facts sharing the server do not see one
 * another's items. The helpers build prefixed cache items and object dependencies. The facts store
 * items with SetItem, then check them with GetItem and ContainsKey after invalidation, expiry or
 * removal. One fact wires a local AspNetCacheBackend to a Redis invalidation broker and checks
 * that a key published on one connection reaches the subscriber on another.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;
using PostSharp.Patterns.Caching.Backends.AspNetCache;
using PostSharp.Patterns.Caching.ConfigurationModel;
using StackExchange.Redis;
using Xunit;

namespace PostSharp.Patterns.Caching.Backends.Redis.Tests
{
    // Runs against the Redis server named in App.config (started by .ci/run).
    public class RedisBackendTests : IDisposable
    {
        /// <summary>
        /// Dependency object whose own key is "customer:" plus its Id, e.g. Id 42 gives
        /// "customer:42"; Dependency below sets the ObjectDependency's Key explicitly to the
        /// prefixed form.
        /// </summary>
        private sealed class Customer : ICacheDependency
        {
            public int Id;
            public string GetCacheDependencyKey() => "customer:" + this.Id;
        }

        /// <summary>
        /// Read once from the RedisConfiguration app setting; the backend field and the plain
        /// RedisCacheBackend instances in the facts all connect with it.
        /// </summary>
        private static readonly string configuration = ConfigurationManager.AppSettings["RedisConfiguration"];
        /// <summary>
        /// xUnit builds a new class instance for each fact, so every fact gets its own connection,
        /// closed in Dispose.
        /// </summary>
        private readonly InvalidatingRedisCacheBackend backend = new InvalidatingRedisCacheBackend( configuration );
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens; with the colon, keys such as prefix
        /// + "orders" are unique to this test instance on the shared server.
        /// </summary>
        private readonly string prefix = Guid.NewGuid().ToString( "N" ) + ":";

        public void Dispose() => this.backend.Dispose();

        /// <summary>
        /// Prefixes the key and copies the dependency array into a new list, which is empty rather
        /// than null when no dependencies are passed.
        /// </summary>
        private CacheItem Item( string key, object value, params CacheItemDependency[] dependencies )
            => new CacheItem { Key = this.prefix + key, Value = value, Dependencies = new List<CacheItemDependency>( dependencies ) };

        /// <summary>
        /// Key is prefix + "customer:" + id, the same string the facts later pass to
        /// InvalidateObjectDependency, e.g. id 42 gives prefix + "customer:42".
        /// </summary>
        private ObjectDependency Dependency( int customerId ) => new ObjectDependency( new Customer { Id = customerId } ) { Key = this.prefix + "customer:" + customerId };

        [Fact]
        public void StoredItemComesBackUntilItsDependencyIsInvalidated()
        {
            // Two items depend on different customers, so invalidating customer 42 must remove
            // only the orders; the one-minute sliding offset cannot lapse during the fact.
            this.backend.SetItem( this.Item( "orders", "three orders", this.Dependency( 42 ) ), new CacheItemPolicy { SlidingExpirationOffset = TimeSpan.FromMinutes( 1 ) } );
            this.backend.SetItem( this.Item( "invoices", "two invoices", this.Dependency( 7 ) ), new CacheItemPolicy() );

            Assert.True( this.backend.ContainsKey( this.prefix + "orders" ) );
            CacheItem item = this.backend.GetItem( this.prefix + "orders" );
            Assert.Equal( "three orders", item.Value );
            // The dependency read back keeps its prefixed key, which is the key the invalidation
            // below names.
            Assert.Equal( this.prefix + "customer:42", ( (ObjectDependency) item.Dependencies[0] ).Key );

            this.backend.InvalidateObjectDependency( this.prefix + "customer:42" );

            // Orders depended on customer 42 and is gone, while invoices depends on customer 7 and
            // must survive.
            Assert.Null( this.backend.GetItem( this.prefix + "orders" ) );
            Assert.Equal( "two invoices", this.backend.GetItem( this.prefix + "invoices" ).Value );
        }

        [Fact]
        public void ItemsExpire()
        {
            // Absolute expiry one second from now; the sliding item is never read, so its
            // one-second offset runs out as well.
            this.backend.SetItem( this.Item( "absolute", 1 ), new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddSeconds( 1 ) } );
            this.backend.SetItem( this.Item( "sliding", 2, this.Dependency( 1 ) ), new CacheItemPolicy { SlidingExpirationOffset = TimeSpan.FromSeconds( 1 ) } );
            // Read before the sleep, within the first second, to show the item was stored.
            Assert.Equal( 1, this.backend.GetItem( this.prefix + "absolute" ).Value );

            // 1.5 seconds passes both one-second limits with half a second of slack.
            Thread.Sleep( 1500 );

            Assert.Null( this.backend.GetItem( this.prefix + "absolute" ) );
            // The sliding item carries a dependency, so this also covers expiry of items that have
            // dependencies.
            Assert.False( this.backend.ContainsKey( this.prefix + "sliding" ) );
        }

        [Fact]
        public void RemovedItemIsGone()
        {
            this.backend.SetItem( this.Item( "a", "hello" ), new CacheItemPolicy() );

            this.backend.RemoveItem( this.prefix + "a" );

            Assert.False( this.backend.ContainsKey( this.prefix + "a" ) );
        }

        [Fact]
        public void BrokerCarriesInvalidationToAnotherConnection()
        {
            // The channel is prefixed so that concurrent runs do not receive each other's
            // invalidations.
            string channel = this.prefix + "invalidations";
            var localCache = new AspNetCacheBackend();
            // The fact expects invalidations received by the broker to act on the backend
            // configured here, so it is installed before subscribing.
            CacheConfiguration.Backend = localCache;
            localCache.SetItem( this.Item( "orders", "three orders", this.Dependency( 42 ) ), new CacheItemPolicy() );

            // This process listens on its own connection; the other process only publishes, on another connection.
            using ( var redis = new RedisCacheBackend( configuration ) )
            using ( var otherProcess = new RedisCacheBackend( configuration ) )
            {
                // Installed as the global broker; this connection keeps its subscription and is
                // the only listener.
                CacheConfiguration.InvalidationBroker = redis.SubscribeInvalidationBroker( channel );
                var publisher = otherProcess.SubscribeInvalidationBroker( channel );
                // The publisher drops its own subscriptions, so the local item can only be removed
                // if the message crosses to the other connection.
                publisher.Connection.GetSubscriber().UnsubscribeAll();

                publisher.PublishDependencyInvalidation( this.prefix + "customer:42" );

                // Delivery is asynchronous: polls at most 50 times, 100 ms apart (about five
                // seconds), and stops as soon as the item is gone.
                for ( int i = 0; i < 50 && localCache.ContainsKey( this.prefix + "orders" ); i++ )
                {
                    Thread.Sleep( 100 );
                }

                Assert.False( localCache.ContainsKey( this.prefix + "orders" ) );
            }
        }

        [Fact]
        public void UnsupportedRequestsAndMissingServerAreReported()
        {
            using ( var plain = new RedisCacheBackend( configuration ) )
            {
                // A plain RedisCacheBackend is expected to reject dependencies both when storing
                // and when invalidating.
                Assert.Throws<NotSupportedException>( () => plain.SetItem( this.Item( "a", 1, this.Dependency( 1 ) ), new CacheItemPolicy() ) );
                Assert.Throws<NotSupportedException>( () => plain.InvalidateObjectDependency( "a" ) );
            }

            // The invalidating backend is expected to reject a policy with a priority set, and
            // also a file-system dependency.
            Assert.Throws<NotSupportedException>( () => this.backend.SetItem( this.Item( "a", 1 ), new CacheItemPolicy { Priority = CacheItemPriority.Default } ) );
            Assert.Throws<NotSupportedException>( () => this.backend.SetItem( this.Item( "a", 1, new FileSystemDependency( "/tmp" ) ), new CacheItemPolicy() ) );
            // Construction against the RedisNotRunningConfiguration setting is expected to fail at
            // connect time with RedisConnectionException.
            Assert.Throws<RedisConnectionException>( () => new RedisCacheBackend( ConfigurationManager.AppSettings["RedisNotRunningConfiguration"] ) );
        }
    }
}
