/*
 * Exercises the NCache backend through the generic caching API: storing and reading, expiration
 * with removal notifications, explicit removal, Clear, refused dependencies, and value round trips
 * through four serializers. Each test gets a backend on a freshly named cache, collects its
 * CacheItemRemoved notifications in removed, and disposes the backend when xUnit disposes the test
 * class. The nested SerializingBackend goes through the protected SetItemCore and GetItemCore
 * instead of SetItem and GetItem.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alachisoft.NCache.Web.Caching;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;
using PostSharp.Patterns.Caching.Serializers;
using Xunit;
using CacheItem = PostSharp.Patterns.Caching.API.CacheItem;

namespace PostSharp.Patterns.Caching.Backends.NCache.Tests
{
    public class NCacheBackendTests : IDisposable
    {
        private sealed class Customer : ICacheDependency
        {
            public int Id;
            public string GetCacheDependencyKey() => "customer:" + this.Id;
        }

        /// <summary>
        /// A GUID as the cache id gives every test instance its own cache, so items and
        /// notifications never cross between tests.
        /// </summary>
        private readonly NCacheBackend backend = new NCacheBackend( Alachisoft.NCache.Web.Caching.NCache.InitializeCache( Guid.NewGuid().ToString( "N" ) ) );
        private readonly List<CacheItemRemovedArguments> removed = new List<CacheItemRemovedArguments>();

        public NCacheBackendTests()
        {
            this.backend.CacheItemRemoved += args => { lock ( this.removed ) this.removed.Add( args ); };
        }

        /// <summary>
        /// xUnit disposes the test class instance when each test ends, which releases that test's
        /// backend.
        /// </summary>
        public void Dispose() => this.backend.Dispose();

        /// <summary>
        /// CacheItem here is the caching API's type, through the using alias, not the NCache type
        /// of the same name.
        /// </summary>
        private static CacheItem Item( string key, object value, params CacheItemDependency[] dependencies )
            => new CacheItem { Key = key, Value = value, Dependencies = new List<CacheItemDependency>( dependencies ) };

        [Fact]
        public void StoredItemComesBack()
        {
            // NotRemovable on its own is accepted by this backend; it is refused only when
            // combined with a sliding expiration, below.
            this.backend.SetItem( Item( "orders", "three orders" ), new CacheItemPolicy { Priority = CacheItemPriority.NotRemovable } );

            Assert.True( this.backend.ContainsKey( "orders" ) );
            CacheItem item = this.backend.GetItem( "orders" );
            Assert.Equal( "orders", item.Key );
            Assert.Equal( "three orders", item.Value );
        }

        [Fact]
        public void ExpiredItemsAreGoneAndReported()
        {
            this.backend.SetItem( Item( "absolute", 1 ), new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddSeconds( 1 ) } );
            this.backend.SetItem( Item( "sliding", 2 ), new CacheItemPolicy { SlidingExpirationOffset = TimeSpan.FromSeconds( 1 ) } );
            Assert.Equal( 1, this.backend.GetItem( "absolute" ).Value );

            Thread.Sleep( 1500 );

            Assert.Null( this.backend.GetItem( "absolute" ) );
            Assert.False( this.backend.ContainsKey( "sliding" ) );
            // The notification for the expired item names the Expiration reason and this backend
            // as its source.
            Assert.Contains( this.removed, r => r.CacheItem.Key == "absolute" && r.RemovalReason == CacheItemRemovalReason.Expiration && r.SourceBackend == this.backend );
        }

        [Fact]
        public void RemovedItemIsGoneAndReported()
        {
            this.backend.SetItem( Item( "a", "hello" ), new CacheItemPolicy() );

            this.backend.RemoveItem( "a" );

            Assert.False( this.backend.ContainsKey( "a" ) );
            Assert.Contains( this.removed, r => r.CacheItem.Key == "a" && r.RemovalReason == CacheItemRemovalReason.Removal );
        }

        [Fact]
        public void ClearRemovesEverything()
        {
            this.backend.SetItem( Item( "a", 1 ), new CacheItemPolicy() );
            this.backend.SetItem( Item( "b", 2 ), new CacheItemPolicy() );

            this.backend.Clear();

            Assert.False( this.backend.ContainsKey( "a" ) );
            Assert.Null( this.backend.GetItem( "b" ) );
        }

        [Fact]
        public void DependenciesAndContradictoryPoliciesAreRefused()
        {
            Assert.Throws<NotSupportedException>( () => this.backend.SetItem( Item( "a", 1, new ObjectDependency( new Customer { Id = 1 } ) ), new CacheItemPolicy() ) );
            Assert.Throws<NotSupportedException>( () => this.backend.SetItem( Item( "a", 1, new FileSystemDependency( "/tmp" ) ), new CacheItemPolicy() ) );
            Assert.Throws<NotSupportedException>( () => this.backend.InvalidateObjectDependency( "customer:1" ) );
            Assert.Throws<InvalidOperationException>( () => this.backend.SetItem(
                Item( "a", 1 ), new CacheItemPolicy { SlidingExpirationOffset = TimeSpan.FromMinutes( 1 ), Priority = CacheItemPriority.NotRemovable } ) );
            // After the refusals nothing is stored under 'a', so a refused SetItem leaves no item
            // behind.
            Assert.False( this.backend.ContainsKey( "a" ) );
        }

        // A backend that stores its values as bytes, through the backend's serialization hooks; values go in and out
        // through the newer backend API (the …Core methods), which stores the value itself.
        private sealed class SerializingBackend : NCacheBackend
        {
            /// <summary>
            /// Turns values into bytes and back. Deserialize casts the stored value to byte[], so
            /// the serializer's output must be a byte array for Read to work.
            /// </summary>
            private readonly ISerializer serializer;

            public SerializingBackend( ISerializer serializer ) : base( Alachisoft.NCache.Web.Caching.NCache.InitializeCache( Guid.NewGuid().ToString( "N" ) ) )
                => this.serializer = serializer;

            protected override object Serialize( object value ) => this.serializer.Serialize( value );

            protected override object Deserialize( object value ) => this.serializer.Deserialize( (byte[]) value );

            /// <summary>
            /// Wraps the value in an Implementation.CacheItem carrying only the value and stores it
            /// under key.
            /// </summary>
            public void Store( string key, object value ) => this.SetItemCore( key, new Implementation.CacheItem( value ) );

            public object Read( string key ) => this.GetItemCore( key, false ).Value;
        }

        /// <summary>
        /// Each row feeds one serializer to the theory, so the round trip runs four times.
        /// </summary>
        public static IEnumerable<object[]> Serializers => new[]
        {
            new object[] { new PortableSerializer() },
            new object[] { new BinarySerializer() },
            new object[] { new DataContractSerializer() },
            new object[] { new JsonCachingSerializer() }
        };

        [Theory]
        [MemberData( nameof(Serializers) )]
        public void ValueComesBackThroughEachSerializer( ISerializer serializer )
        {
            // The using block disposes this extra backend, which the class's own Dispose does not
            // cover.
            using ( var serializing = new SerializingBackend( serializer ) )
            {
                serializing.Store( "orders", new[] { "first order", "second order" } );

                // Assert.Equal compares the arrays element by element, so the array read back must
                // match in order and content, not by reference.
                Assert.Equal( new[] { "first order", "second order" }, serializing.Read( "orders" ) );
            }
        }
    }
}
