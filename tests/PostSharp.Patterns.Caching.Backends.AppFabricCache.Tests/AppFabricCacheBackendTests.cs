/*
 * Exercises the AppFabric cache backend through the generic caching API: storing and reading
 * items, invalidation by dependency key, expiration, removal, and the requests it refuses. Each
 * test builds CacheItems with the Item helper. It then works either on the backend field, which
 * xUnit creates anew for each test instance, or on a backend built without arguments.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;
using Xunit;

namespace PostSharp.Patterns.Caching.Backends.AppFabricCache.Tests
{
    public class AppFabricCacheBackendTests
    {
        /// <summary>
        /// A minimal dependency whose key is 'customer:' plus its id; for example, id 42 gives
        /// 'customer:42', the string the tests pass to InvalidateObjectDependency.
        /// </summary>
        private sealed class Customer : ICacheDependency
        {
            public int Id;
            public string GetCacheDependencyKey() => "customer:" + this.Id;
        }

        /// <summary>
        /// The second argument is a new GUID for every test instance, so items from one test do not
        /// meet another's. This named backend is the one that accepts object dependencies below.
        /// </summary>
        private readonly AppFabricCacheBackend backend = new AppFabricCacheBackend( "orders", Guid.NewGuid().ToString( "N" ) );

        private static CacheItem Item( string key, object value, params CacheItemDependency[] dependencies )
            => new CacheItem { Key = key, Value = value, Dependencies = new List<CacheItemDependency>( dependencies ) };

        [Fact]
        public void StoredItemComesBackUntilItsDependencyIsInvalidated()
        {
            var customer = new ObjectDependency( new Customer { Id = 42 } );
            this.backend.SetItem( Item( "orders", "three orders", customer ), new CacheItemPolicy { SlidingExpirationOffset = TimeSpan.FromMinutes( 1 ) } );
            this.backend.SetItem( Item( "invoices", "two invoices", new ObjectDependency( new Customer { Id = 7 } ) ), new CacheItemPolicy() );

            Assert.True( this.backend.ContainsKey( "orders" ) );
            Assert.Equal( "three orders", this.backend.GetItem( "orders" ).Value );

            // Only the item depending on customer 42 goes; the invoices item depends on customer 7
            // and stays.
            this.backend.InvalidateObjectDependency( "customer:42" );

            Assert.Null( this.backend.GetItem( "orders" ) );
            Assert.Equal( "two invoices", this.backend.GetItem( "invoices" ).Value );
        }

        [Fact]
        public void ItemsExpire()
        {
            this.backend.SetItem( Item( "absolute", 1 ), new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddSeconds( 1 ) } );
            // The sliding item is never read after being stored, so nothing renews it during the
            // wait.
            this.backend.SetItem( Item( "sliding", 2 ), new CacheItemPolicy { SlidingExpirationOffset = TimeSpan.FromSeconds( 1 ) } );
            Assert.Equal( 1, this.backend.GetItem( "absolute" ).Value );

            // 1.5 s is past both one-second lifetimes.
            Thread.Sleep( 1500 );

            Assert.Null( this.backend.GetItem( "absolute" ) );
            Assert.False( this.backend.ContainsKey( "sliding" ) );
        }

        [Fact]
        public void RemovedItemIsGone()
        {
            var withoutRegion = new AppFabricCacheBackend();
            withoutRegion.SetItem( Item( "a", "hello" ), new CacheItemPolicy() );
            Assert.Equal( "hello", withoutRegion.GetItem( "a" ).Value );

            withoutRegion.RemoveItem( "a" );

            Assert.False( withoutRegion.ContainsKey( "a" ) );
        }

        [Fact]
        public void UnsupportedRequestsAreRefused()
        {
            var withoutRegion = new AppFabricCacheBackend();
            var customer = new ObjectDependency( new Customer { Id = 1 } );
            // Without the constructor arguments, object dependencies are refused with
            // InvalidOperationException, both when storing and when invalidating. File-system
            // dependencies and a Priority setting throw NotSupportedException even on the named
            // backend.
            Assert.Throws<InvalidOperationException>( () => withoutRegion.SetItem( Item( "a", 1, customer ), new CacheItemPolicy() ) );
            Assert.Throws<InvalidOperationException>( () => withoutRegion.InvalidateObjectDependency( "customer:1" ) );

            Assert.Throws<NotSupportedException>( () => this.backend.SetItem( Item( "a", 1, new FileSystemDependency( "/tmp" ) ), new CacheItemPolicy() ) );
            Assert.Throws<NotSupportedException>( () => this.backend.SetItem( Item( "a", 1 ), new CacheItemPolicy { Priority = CacheItemPriority.Default } ) );
        }
    }
}
