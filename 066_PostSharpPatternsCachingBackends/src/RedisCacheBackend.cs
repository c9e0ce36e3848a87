/*
 * Stores cache items in Redis as serialized strings under their own keys, through a connection
 * multiplexer opened in the constructor and closed by Dispose. Setting an item checks the policy,
 * serializes the whole CacheItem, derives a time-to-live and passes everything to SetRedisValue.
 * Subclasses can override SetRedisValue to handle dependencies; this base version rejects them.
 * Reads deserialize the stored bytes back into a CacheItem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;
using StackExchange.Redis;

namespace PostSharp.Patterns.Caching.Backends.Redis
{
    public class RedisCacheBackend : CacheBackend
    {
        private readonly ConnectionMultiplexer redis;
        protected readonly IDatabase Database;
        private readonly ISerializer serializer;

        public RedisCacheBackend( string configuration, int db = -1, ISerializer serializer = null, TextWriter log= null  )
        {
            this.redis = ConnectionMultiplexer.Connect( configuration, log);
            // A db of -1 lets the multiplexer use its default database.
            this.Database = this.redis.GetDatabase( db );
            this.serializer = serializer ?? new DefaultSerializer();
        }

        public RedisInvalidationBroker SubscribeInvalidationBroker( string channel )
        {
            // The broker shares this backend's connection rather than opening its own.
            return new RedisInvalidationBroker( this.redis, channel );
        }

        private static void CheckUnsupportedFeatures( CacheItem item, CacheItemPolicy policy )
        {
            if ( policy.Priority.HasValue )
            {
                throw new NotSupportedException( "Priorities are not supported" );
            }
        }

        private static TimeSpan? CreateExpiry( CacheItemPolicy policy )
        {
            TimeSpan? value  = null;

            if ( policy.AbsoluteExpiration.HasValue )
            {
                // Absolute expiration becomes a time-to-live measured from now; for example, an
                // expiration 10 minutes ahead gives 10 minutes, and a time already past gives a
                // negative span.
                value = policy.AbsoluteExpiration.Value - DateTimeOffset.Now;
            }
            else if ( policy.SlidingExpirationOffset.HasValue )
            {
                // Sliding expiration is stored as a fixed time-to-live from this write; GetItem
                // does not extend it.
                value = policy.SlidingExpirationOffset.Value;
            }

            return value;
        }

        protected override void SetCheckedItem( CacheItem item, CacheItemPolicy policy )
        {
            CheckUnsupportedFeatures( item, policy );

            byte[] redisEntry = this.serializer.Serialize( item );
            TimeSpan? expiry = CreateExpiry( policy );

           

            this.SetRedisValue( item.Key, redisEntry, expiry, item.Dependencies );
        }

        protected virtual void SetRedisValue( string key, RedisValue value, TimeSpan? expiry, ICollection<CacheItemDependency> dependencies )
        {
            if (dependencies != null && dependencies.Count > 0)
            {
                throw new NotSupportedException( "Dependencies are not supported" );
            }

            this.Database.StringSet( key, value, expiry );
        }

        public override bool ContainsKey( string key )
        {
            return this.Database.KeyExists( key );
        }

        public override CacheItem GetItem( string key )
        {
            RedisValue redisEntry = this.Database.StringGet( key );

            // A missing or expired key has no value and is reported to callers as null.
            if ( ! redisEntry.HasValue )
            {
                return null;
            }

            return this.serializer.Deserialize<CacheItem>( redisEntry );
        }

        public override void RemoveItem( string key )
        {
            this.Database.KeyDelete( key );
        }

        public override void InvalidateObjectDependency( string key )
        {
            throw new NotSupportedException( "Dependencies are not supported" );
        }


        public override void Dispose()
        {
            this.redis.Dispose();
        }
    }
}
