// Stands in for the messaging classes of the Azure Service Bus client (package WindowsAzure.ServiceBus, not served),
// namespace Microsoft.ServiceBus.Messaging: TopicClient, SubscriptionClient, SubscriptionDescription, ReceiveMode and
// BrokeredMessage, with the members the Service Bus invalidation broker calls. They send to and receive from the
// in-process service (ServiceBusService.cs).
using System;
using Microsoft.ServiceBus;

namespace Microsoft.ServiceBus.Messaging
{
    /// <summary>
    /// How a received message is settled: <see cref="ReceiveAndDelete"/> removes it as it is received.
    /// </summary>
    public enum ReceiveMode
    {
        ReceiveAndDelete
    }

    /// <summary>
    /// A message with a body.
    /// </summary>
    public sealed class BrokeredMessage
    {
        private readonly object body;

        /// <summary>
        /// Initializes a message with a body.
        /// </summary>
        public BrokeredMessage( object body )
        {
            this.body = body;
        }

        /// <summary>
        /// Gets the body.
        /// </summary>
        public T GetBody<T>() => (T) this.body;
    }

    /// <summary>
    /// Describes a subscription to create.
    /// </summary>
    public sealed class SubscriptionDescription
    {
        /// <summary>
        /// Initializes the description of a subscription to a topic.
        /// </summary>
        public SubscriptionDescription( string topicPath, string subscriptionName )
        {
            this.TopicPath = topicPath;
            this.Name = subscriptionName;
        }

        /// <summary>
        /// Gets the path of the topic.
        /// </summary>
        public string TopicPath { get; }

        /// <summary>
        /// Gets the name of the subscription.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets or sets how long the subscription may go without receiving before it is deleted.
        /// </summary>
        public TimeSpan AutoDeleteOnIdle { get; set; } = TimeSpan.MaxValue;
    }

    /// <summary>
    /// Sends messages to a topic; every subscription of the topic gets a copy.
    /// </summary>
    public sealed class TopicClient
    {
        private readonly ServiceBusService.Topic topic;
        private volatile bool closed;

        private TopicClient( string path, ServiceBusService.Topic topic )
        {
            this.Path = path;
            this.topic = topic;
        }

        /// <summary>
        /// Creates a client of the topic named by the EntityPath of a connection string.
        /// </summary>
        public static TopicClient CreateFromConnectionString( string connectionString )
        {
            var builder = new ServiceBusConnectionStringBuilder( connectionString );
            if ( string.IsNullOrEmpty( builder.EntityPath ) )
            {
                throw new ArgumentException( "The connection string names no topic (EntityPath).", nameof(connectionString) );
            }

            return new TopicClient( builder.EntityPath, ServiceBusService.GetTopic( builder.Endpoint, builder.EntityPath ) );
        }

        /// <summary>
        /// Gets the path of the topic.
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Sends a message.
        /// </summary>
        public void Send( BrokeredMessage message )
        {
            if ( this.closed )
            {
                throw new ObjectDisposedException( nameof(TopicClient) );
            }

            this.topic.Send( message.GetBody<object>() );
        }

        /// <summary>
        /// Closes the client.
        /// </summary>
        public void Close() => this.closed = true;
    }

    /// <summary>
    /// Receives the messages of a subscription.
    /// </summary>
    public sealed class SubscriptionClient
    {
        // How long Receive waits for a message before it returns null.
        private static readonly TimeSpan serverWaitTime = TimeSpan.FromMinutes( 1 );
        private readonly ServiceBusService.Subscription subscription;
        private volatile bool closed;

        private SubscriptionClient( ServiceBusService.Subscription subscription )
        {
            this.subscription = subscription;
        }

        /// <summary>
        /// Creates a client of an existing subscription.
        /// </summary>
        public static SubscriptionClient CreateFromConnectionString( string connectionString, string topicPath, string name, ReceiveMode receiveMode )
        {
            var builder = new ServiceBusConnectionStringBuilder( connectionString );
            return new SubscriptionClient( ServiceBusService.GetTopic( builder.Endpoint, topicPath ).GetSubscription( name ) );
        }

        /// <summary>
        /// Waits for the next message and removes it from the subscription; returns <c>null</c> if none came in
        /// time or the client was closed.
        /// </summary>
        public BrokeredMessage Receive() => this.subscription.Receive( serverWaitTime, () => this.closed );

        /// <summary>
        /// Closes the client; a waiting <see cref="Receive"/> returns.
        /// </summary>
        public void Close()
        {
            this.closed = true;
            this.subscription.Wake();
        }
    }
}
