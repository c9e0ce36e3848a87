/*
 * Exercises AspNetCacheBackend through its public item API. Each test stores CacheItems built by
 * Item, then checks ContainsKey and GetItem after one of these steps: a dependency invalidation, a
 * second item on a shared dependency, an absolute expiration, an explicit removal, or a refused
 * policy. xUnit creates a new instance of the class for each test, so every test has its own
 * backend object and its own random key prefix.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;
using Xunit;

// Mono (6.8) now and then crashes natively when the two backends' test classes start their tests at once: one at a time.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace PostSharp.Patterns.Caching.Backends.AspNetCache.Tests
{
    // Mono's HttpRuntime.Cache renews a sliding item each time it is read and drops it only when its expiration
    // timer runs, so the tests see absolute expirations expire.
    public class AspNetCacheBackendTests
    {
        /// <summary>
        /// The dependency key is "customer:" followed by Id, so Id 42 gives "customer:42". That is
        /// the string the first test invalidates.
        /// </summary>
        private sealed class Customer : ICacheDependency
        {
            public int Id;
            public string GetCacheDependencyKey() => "customer:" + this.Id;
        }

        /// <summary>
        /// Has no members of its own. The last test uses it as a dependency kind that SetItem is
        /// expected to refuse with NotSupportedException.
        /// </summary>
        private sealed class UnknownDependency : CacheItemDependency
        {
        }

        private readonly AspNetCacheBackend backend = new AspNetCacheBackend();
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes; a colon is appended. Keys from
        /// different test instances therefore don't overlap.
        /// </summary>
        private readonly string prefix = Guid.NewGuid().ToString( "N" ) + ":";

        /// <summary>
        /// Prepends the prefix to the key and copies the params array into a new list, so a call
        /// with no dependencies yields an empty list rather than null.
        /// </summary>
        private CacheItem Item( string key, object value, params CacheItemDependency[] dependencies )
            => new CacheItem { Key = this.prefix + key, Value = value, Dependencies = new List<CacheItemDependency>( dependencies ) };

        [Fact]
        public void StoredItemComesBackUntilItsDependencyIsInvalidated()
        {
            var customer = new ObjectDependency( new Customer { Id = 42 } );
            this.backend.SetItem( this.Item( "orders", "three orders", customer ), new CacheItemPolicy { SlidingExpirationOffset = TimeSpan.FromMinutes( 1 ) } );

            Assert.True( this.backend.ContainsKey( this.prefix + "orders" ) );
            Assert.Equal( "three orders", this.backend.GetItem( this.prefix + "orders" ).Value );

            this.backend.InvalidateObjectDependency( "customer:42" );

            Assert.Null( this.backend.GetItem( this.prefix + "orders" ) );
        }

        [Fact]
        public void SecondItemOnADependencyKeepsTheFirst()
        {
            // Here the dependency key is set explicitly and carries the test prefix. Both items
            // are stored with the same dependency instance.
            var customer = new ObjectDependency( new Customer { Id = 7 } ) { Key = this.prefix + "customer:7" };
            this.backend.SetItem( this.Item( "orders", "three orders", customer ), new CacheItemPolicy() );
            this.backend.SetItem( this.Item( "invoices", "two invoices", customer ), new CacheItemPolicy() );

            // The ?. makes a missing first item fail as a null-versus-value mismatch instead of
            // throwing NullReferenceException.
            Assert.Equal( "three orders", this.backend.GetItem( this.prefix + "orders" )?.Value );
        }

        [Fact]
        public void ItemExpires()
        {
            this.backend.SetItem( this.Item( "absolute", 1 ), new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddSeconds( 1 ) } );
            Assert.Equal( 1, this.backend.GetItem( this.prefix + "absolute" ).Value );

            // 2.5 s against a 1 s absolute expiration leaves 1.5 s for the expiration timer to
            // run.
            Thread.Sleep( 2500 );

            Assert.Null( this.backend.GetItem( this.prefix + "absolute" ) );
        }

        [Fact]
        public void RemovedItemIsGone()
        {
            this.backend.SetItem( this.Item( "a", "hello" ), new CacheItemPolicy() );

            this.backend.RemoveItem( this.prefix + "a" );

            Assert.False( this.backend.ContainsKey( this.prefix + "a" ) );
        }

        [Fact]
        public void ContradictoryPoliciesAndUnknownDependenciesAreRefused()
        {
            // Giving both an absolute and a sliding expiration is contradictory, so it throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>( () => this.backend.SetItem(
                this.Item( "a", 1 ), new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddMinutes( 1 ), SlidingExpirationOffset = TimeSpan.FromMinutes( 1 ) } ) );
            // A sliding expiration combined with NotRemovable priority is also refused with
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>( () => this.backend.SetItem(
                this.Item( "a", 1 ), new CacheItemPolicy { SlidingExpirationOffset = TimeSpan.FromMinutes( 1 ), Priority = CacheItemPriority.NotRemovable } ) );
            // A dependency type the backend does not handle is refused with NotSupportedException
            // instead of being ignored.
            Assert.Throws<NotSupportedException>( () => this.backend.SetItem( this.Item( "a", 1, new UnknownDependency() ), new CacheItemPolicy() ) );
        }
    }
}
