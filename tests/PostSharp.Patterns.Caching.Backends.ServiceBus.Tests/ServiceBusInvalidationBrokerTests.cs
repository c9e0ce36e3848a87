/*
 * Checks that an invalidation published by one ServiceBusInvalidationBroker reaches another broker
 * on the same topic and removes a dependent item from the local cache set as
 * CacheConfiguration.Backend. Both brokers share one connection string whose entity path ends in a
 * fresh GUID, so each run uses its own topic.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;
using PostSharp.Patterns.Caching.Backends.AspNetCache;
using PostSharp.Patterns.Caching.ConfigurationModel;
using Xunit;

namespace PostSharp.Patterns.Caching.Backends.ServiceBus.Tests
{
    public class ServiceBusInvalidationBrokerTests
    {
        private sealed class Customer : ICacheDependency
        {
            public int Id;
            public string GetCacheDependencyKey() => "customer:" + this.Id;
        }

        [Fact]
        public void BrokerCarriesInvalidationThroughTheTopic()
        {
            string connectionString = "Endpoint=sb://caching-tests/;SharedAccessKeyName=tests;SharedAccessKey=none;EntityPath=invalidations-" + Guid.NewGuid().ToString( "N" );
            var localCache = new AspNetCacheBackend();
            CacheConfiguration.Backend = localCache;
            // The dependency keeps Customer's unprefixed "customer:42" key, the string published
            // below; the GUID keeps the item key unique.
            var item = new CacheItem { Key = "orders:" + Guid.NewGuid(), Value = "three orders", Dependencies = new List<CacheItemDependency> { new ObjectDependency( new Customer { Id = 42 } ) } };
            localCache.SetItem( item, new CacheItemPolicy() );

            using ( var thisProcess = new ServiceBusInvalidationBroker( connectionString ) )
            using ( var otherProcess = new ServiceBusInvalidationBroker( connectionString ) )
            {
                // Installed as the global broker, so what it receives is expected to act on the
                // local cache configured above.
                CacheConfiguration.InvalidationBroker = thisProcess;

                otherProcess.PublishDependencyInvalidation( "customer:42" );

                // Polls at most 50 times, 100 ms apart, and ends early once the item is removed.
                for ( int i = 0; i < 50 && localCache.ContainsKey( item.Key ); i++ )
                {
                    Thread.Sleep( 100 );
                }

                Assert.False( localCache.ContainsKey( item.Key ) );
            }
        }
    }
}
