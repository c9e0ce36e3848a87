/*
 * Checks the static CacheController entry points against a configured backend and broker.
 * Invalidating an object is expected to do two things: remove the items that depend on it from the
 * backend, and hand the same dependency key to the configured InvalidationBroker. The broker here
 * only records the keys it receives. Adding a dependency outside a cached call is expected to
 * throw.
 */
using System;
using System.Collections.Generic;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;
using PostSharp.Patterns.Caching.Backends.AspNetCache;
using PostSharp.Patterns.Caching.ConfigurationModel;
using PostSharp.Patterns.Caching.KeyBuilders;
using Xunit;

namespace PostSharp.Patterns.Caching.Tests
{
    // The caching configuration is static: the classes that set it run one after the other.
    [Collection( "CacheConfiguration" )]
    public class CacheControllerTests
    {
        // A program's own broker: it keeps what it is asked to publish.
        private sealed class ListBroker : Implementation.InvalidationBroker
        {
            /// <summary>
            /// Keys in publish order, so the fact can compare them with an exact one-element array.
            /// </summary>
            public readonly List<string> Published = new List<string>();

            public override void PublishDependencyInvalidation( string key ) => this.Published.Add( key );
        }

        private sealed class Customer
        {
        }

        [Fact]
        public void InvalidatingAnObjectRemovesItsItemsAndPublishesItsKey()
        {
            var backend = new AspNetCacheBackend();
            var broker = new ListBroker();
            CacheConfiguration.KeyBuilder = new StringCacheKeyBuilder();
            CacheConfiguration.Backend = backend;
            CacheConfiguration.InvalidationBroker = broker;
            var customer = new Customer();
            var dependency = new ObjectDependency( customer );
            string key = "orders:" + Guid.NewGuid();
            // The item depends on the same ObjectDependency instance whose Key is compared with
            // the published key below.
            backend.SetItem( new CacheItem { Key = key, Value = "three orders", Dependencies = new List<CacheItemDependency> { dependency } }, new CacheItemPolicy() );

            CacheController.InvalidateObjectDependency( customer );

            Assert.False( backend.ContainsKey( key ) );
            // Exactly one publication, carrying the key the dependency computed.
            Assert.Equal( new[] { dependency.Key }, broker.Published );
            // Customer does not implement ICacheDependency, so its key comes from the string key
            // builder: the type's full name followed by a tilde and more text.
            Assert.StartsWith( typeof(Customer).FullName + "~", dependency.Key );
        }

        [Fact]
        public void DependenciesNeedACachedCall()
        {
            CacheConfiguration.KeyBuilder = new StringCacheKeyBuilder();

            // No cached method is running, so there is no call to attach either kind of dependency
            // to.
            Assert.Throws<InvalidOperationException>( () => CacheController.Context.AddObjectDependency( new Customer() ) );
            Assert.Throws<InvalidOperationException>( () => CacheController.Context.AddFileSystemDependency( "/tmp" ) );
        }
    }
}
