using System;
using PostSharp.Patterns.Caching.Implementation;
using StackExchange.Redis;

namespace PostSharp.Patterns.Caching.Backends.Redis
{
  /// <summary>
  /// Uses Redis pub/sub to propagate dependencies invalidation from one machine to another.
  /// </summary>
  public class RedisInvalidationBroker : InvalidationBroker
  {
    private readonly ISubscriber subscriber;
    private readonly RedisChannel channel;

    /// <summary>
    /// Gets the connection to the Redis instance.
    /// </summary>
    public IConnectionMultiplexer Connection { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="RedisInvalidationBroker"/> backend.
    /// </summary>
    /// <param name="connection">The connection to the Redis server.</param>
    /// <param name="channelName">The Redis channel on which invalidation messages are broadcast.</param>
    public RedisInvalidationBroker( IConnectionMultiplexer connection, string channelName = "RedisInvalidationBroker" )
    {
      this.Connection = connection;
      this.channel = new RedisChannel( channelName, RedisChannel.PatternMode.Literal );

      this.subscriber = this.Connection.GetSubscriber();
      this.subscriber.Subscribe( this.channel, this.HandleMessage );
    }

    private void HandleMessage( RedisChannel incomingChannel, RedisValue value )
    {
      if ( incomingChannel != this.channel )
      {
        return;
      }

      this.OnDependencyInvalidationReceived( (string) value );
    }

    /// <summary>
    /// Calls Redis with the message.
    /// </summary>
    /// <param name="key">The key of the invalidated dependency.</param>
    public override void PublishDependencyInvalidation( string key )
    {
      this.subscriber.Publish( this.channel, key );
    }
  }
}
