/*
 * Covers storage, dependency invalidation, absolute expiration and removal on
 * AspNetCachingBackend, plus its CacheItemRemoved event. The constructor subscribes to the event
 * before the test method runs, so each assertion on removed sees the notifications caused by that
 * test's own calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;
using Xunit;

namespace PostSharp.Patterns.Caching.Backends.AspNetCache.Tests
{
    // The newer ASP.NET backend, driven through the same API as the older one.
    public class AspNetCachingBackendTests
    {
        private sealed class Customer : ICacheDependency
        {
            public int Id;
            public string GetCacheDependencyKey() => "customer:" + this.Id;
        }

        private readonly AspNetCachingBackend backend = new AspNetCachingBackend();
        private readonly string prefix = Guid.NewGuid().ToString( "N" ) + ":";
        /// <summary>
        /// Collects the notifications from CacheItemRemoved. Additions are locked because the event
        /// may be raised on a thread other than the test's.
        /// </summary>
        private readonly List<CacheItemRemovedArguments> removed = new List<CacheItemRemovedArguments>();

        public AspNetCachingBackendTests()
        {
            this.backend.CacheItemRemoved += args => { lock ( this.removed ) this.removed.Add( args ); };
        }

        private CacheItem Item( string key, object value, params CacheItemDependency[] dependencies )
            => new CacheItem { Key = this.prefix + key, Value = value, Dependencies = new List<CacheItemDependency>( dependencies ) };

        [Fact]
        public void StoredItemComesBackUntilItsDependencyIsInvalidated()
        {
            // The dependency key is set explicitly with the test's prefix, so invalidation touches
            // only this test's items in the shared cache. The same prefixed key is passed to
            // InvalidateObjectDependency.
            var customer = new ObjectDependency( new Customer { Id = 42 } ) { Key = this.prefix + "customer:42" };
            this.backend.SetItem( this.Item( "orders", "three orders", customer ), new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddMinutes( 1 ) } );

            Assert.True( this.backend.ContainsKey( this.prefix + "orders" ) );
            Assert.Equal( "three orders", this.backend.GetItem( this.prefix + "orders" ).Value );

            this.backend.InvalidateObjectDependency( this.prefix + "customer:42" );

            Assert.Null( this.backend.GetItem( this.prefix + "orders" ) );
            // Invalidation must both drop the item and report it with the Dependency reason.
            Assert.Contains( this.removed, r => r.CacheItem.Key == this.prefix + "orders" && r.RemovalReason == CacheItemRemovalReason.Dependency );
        }

        [Fact]
        public void ItemExpires()
        {
            this.backend.SetItem( this.Item( "absolute", 1 ), new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddSeconds( 1 ) } );

            Thread.Sleep( 2500 );

            Assert.Null( this.backend.GetItem( this.prefix + "absolute" ) );
        }

        [Fact]
        public void RemovedItemIsGoneAndClearIsRefused()
        {
            this.backend.SetItem( this.Item( "a", "hello" ), new CacheItemPolicy() );

            this.backend.RemoveItem( this.prefix + "a" );

            Assert.False( this.backend.ContainsKey( this.prefix + "a" ) );
            // An explicit RemoveItem is reported with the Removal reason; Clear throws on this
            // backend.
            Assert.Contains( this.removed, r => r.CacheItem.Key == this.prefix + "a" && r.RemovalReason == CacheItemRemovalReason.Removal );
            Assert.Throws<NotSupportedException>( () => this.backend.Clear() );
        }
    }
}
