/*
 * Checks MemcachedBackend against a live memcached server. The tests cover storing and reading
 * back an item, absolute and sliding expiration, removal, the requests and keys the backend
 * refuses, and a backend whose server is not running. Every key built through Item carries a
 * random per-instance prefix, so tests sharing the one server never read each other's items.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;
using Xunit;

namespace PostSharp.Patterns.Caching.Backends.Memcached.Tests
{
    // Runs against the memcached server named in App.config (started by .ci/run).
    public class MemcachedBackendTests
    {
        private readonly MemcachedBackend backend = new MemcachedBackend();
        private readonly string prefix = Guid.NewGuid().ToString( "N" ) + ":";

        /// <summary>
        /// A null dependency list becomes an empty list, so SetItem always receives a non-null
        /// Dependencies collection.
        /// </summary>
        private CacheItem Item( string key, object value, IList<CacheItemDependency> dependencies = null )
            => new CacheItem { Key = this.prefix + key, Value = value, Dependencies = dependencies ?? new List<CacheItemDependency>() };

        [Fact]
        public void StoredItemComesBack()
        {
            this.backend.SetItem( this.Item( "a", "hello" ), new CacheItemPolicy() );

            Assert.True( this.backend.ContainsKey( this.prefix + "a" ) );
            CacheItem item = this.backend.GetItem( this.prefix + "a" );
            // The item read back must carry the full prefixed key, not just the value.
            Assert.Equal( this.prefix + "a", item.Key );
            Assert.Equal( "hello", item.Value );
        }

        [Fact]
        public void ItemsExpire()
        {
            this.backend.SetItem( this.Item( "absolute", 1 ), new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddSeconds( 2 ) } );
            this.backend.SetItem( this.Item( "sliding", 2 ), new CacheItemPolicy { SlidingExpirationOffset = TimeSpan.FromSeconds( 2 ) } );
            Assert.Equal( 1, this.backend.GetItem( this.prefix + "absolute" ).Value );
            Assert.Equal( 2, this.backend.GetItem( this.prefix + "sliding" ).Value );

            // memcached counts whole seconds on a clock it updates once a second: an item set to live 2 s may live only
            // a little over 1 (1 s would be gone at the next tick), or almost 4.
            Thread.Sleep( 5000 );

            // 5 s is about a second past the almost-4 s worst case, so both items must be gone by
            // now.
            Assert.Null( this.backend.GetItem( this.prefix + "absolute" ) );
            Assert.False( this.backend.ContainsKey( this.prefix + "sliding" ) );
        }

        [Fact]
        public void RemovedItemIsGone()
        {
            this.backend.SetItem( this.Item( "a", "hello" ), new CacheItemPolicy() );

            this.backend.RemoveItem( this.prefix + "a" );

            Assert.Null( this.backend.GetItem( this.prefix + "a" ) );
        }

        [Fact]
        public void UnsupportedRequestsAndBadKeysAreRefused()
        {
            // File system dependencies are refused with NotSupportedException.
            var dependency = new List<CacheItemDependency> { new FileSystemDependency( "/tmp" ) };
            Assert.Throws<NotSupportedException>( () => this.backend.SetItem( this.Item( "a", 1, dependency ), new CacheItemPolicy() ) );
            // Setting any Priority, even Default, is refused.
            Assert.Throws<NotSupportedException>( () => this.backend.SetItem( this.Item( "a", 1 ), new CacheItemPolicy { Priority = CacheItemPriority.Default } ) );
            // Invalidating by object dependency is not supported on this backend.
            Assert.Throws<NotSupportedException>( () => this.backend.InvalidateObjectDependency( "a" ) );
            // Contradictory expirations throw InvalidOperationException, as they do on the ASP.NET
            // backend.
            Assert.Throws<InvalidOperationException>( () => this.backend.SetItem(
                this.Item( "a", 1 ), new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddMinutes( 1 ), SlidingExpirationOffset = TimeSpan.FromMinutes( 1 ) } ) );

            // An empty key is rejected with ArgumentException.
            Assert.Throws<ArgumentException>( () => this.backend.SetItem( new CacheItem { Key = "", Value = 1 }, new CacheItemPolicy() ) );
            // A key containing a space is rejected with ArgumentException.
            Assert.Throws<ArgumentException>( () => this.backend.GetItem( "two words" ) );
        }

        [Fact]
        public void ServerNotRunningGivesMisses()
        {
            // Uses the configuration named "memcached-not-running", whose server is expected to be
            // unreachable.
            var stopped = new MemcachedBackend( "memcached-not-running" );

            // This call sits outside Assert.Throws, so storing to an unreachable server must not
            // throw.
            stopped.SetItem( this.Item( "a", "hello" ), new CacheItemPolicy() );

            // Reads against the unreachable server report a miss (null, false) rather than an
            // error.
            Assert.Null( stopped.GetItem( this.prefix + "a" ) );
            Assert.False( stopped.ContainsKey( this.prefix + "a" ) );
        }
    }
}
