/*
 * Adds object-dependency invalidation to the Redis backend. When an item is stored, its key is
 * added to a Redis set named after each dependency key. Invalidating a dependency deletes every
 * key in that set. Writes with dependencies go through one transaction, so the set memberships and
 * the value are committed together.
 */
using System;
using System.IO;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;
using StackExchange.Redis;

namespace PostSharp.Patterns.Caching.Backends.Redis
{
    public class InvalidatingRedisCacheBackend : RedisCacheBackend
    {
        public InvalidatingRedisCacheBackend( string configuration, int db = -1, ISerializer serializer = null, TextWriter log = null )
            : base( configuration, db, serializer, log )
        {
        }
        protected override void SetRedisValue( string key, RedisValue value, TimeSpan? expiry, System.Collections.Generic.ICollection<CacheItemDependency> dependencies )
        {
            if ( dependencies != null && dependencies.Count > 0)
            {
                // We need to build a transaction
                var transaction = this.Database.CreateTransaction();
                
                foreach ( var dependency in dependencies)
                {
                    var objectDependency = dependency as ObjectDependency;

                    if (objectDependency == null)
                    {
                        throw new NotSupportedException( $"The dependency type '{dependency.GetType().Name}' is not supported." );
                    }
                    
                    // The set is keyed by the dependency's key and holds cache keys; adding the
                    // same cache key twice leaves one member.
                    transaction.SetAddAsync( objectDependency.Key, key );

                }

                transaction.StringSetAsync( key, value, expiry );
                // Queued commands are only sent here, so a NotSupportedException thrown above
                // leaves Redis untouched.
                transaction.Execute();
            }
            else
            {
                base.SetRedisValue( key, value, expiry, dependencies );
            }


        }



        public override void InvalidateObjectDependency( string key )
        {
            // Call LUA script.

            const string luaScript = @"
                local keysToDelete = redis.call('smembers', KEYS[1])
                
                for _, key in ipairs(keysToDelete) do
                    redis.call('del', key)
                    redis.call('srem', KEYS[1], key)
                end
            ";
         


            // The script runs as one unit on the server, deleting each listed cache key and
            // removing it from the set; Redis drops the set once it is empty.
            this.Database.ScriptEvaluate( luaScript, new RedisKey[] { key } );
        }

     
    }
}
