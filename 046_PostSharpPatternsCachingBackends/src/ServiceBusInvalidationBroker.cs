/*
 * Relays cache dependency invalidations between processes through an Azure Service Bus topic. The
 * constructor creates a uniquely named subscription and starts a receiver thread.
 * PublishDependencyInvalidation sends prefixed keys to the topic, and the receiver strips the
 * prefix before calling OnDependencyInvalidationReceived. Dispose stops the loop, closes the
 * clients, deletes the subscription and waits for the thread.
 */
using System;
using System.Threading;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using PostSharp.Patterns.Caching.Implementation;

namespace PostSharp.Patterns.Caching.Backends.ServiceBus
{
    public class ServiceBusInvalidationBroker : InvalidationBroker
    {
        private readonly NamespaceManager serviceBusNamespaceManager;
        private readonly TopicClient topic;
        private readonly SubscriptionClient subscription;
        private volatile bool isStopped;
        private readonly Thread receiverThread;
        /// <summary>
        /// A fresh GUID per instance gives each broker its own subscription, so every broker gets
        /// its own copy of each message.
        /// </summary>
        private readonly string subscriptionName = Guid.NewGuid().ToString();
        private const string prefix = "ServiceBusInvalidationBroker.v1:";

        public ServiceBusInvalidationBroker( string connectionString )
        {
            this.topic = TopicClient.CreateFromConnectionString( connectionString );
            ServiceBusConnectionStringBuilder nsBuilder = new ServiceBusConnectionStringBuilder( connectionString );
            // Clearing the entity path yields a namespace-level connection string, which the
            // namespace manager needs for subscription management.
            nsBuilder.EntityPath = null;
            this.serviceBusNamespaceManager = NamespaceManager.CreateFromConnectionString( nsBuilder.ToString() );

            SubscriptionDescription description = new SubscriptionDescription( this.topic.Path, this.subscriptionName );
            // Service Bus removes the subscription after five idle minutes if Dispose never
            // deletes it.
            description.AutoDeleteOnIdle = TimeSpan.FromMinutes( 5 );
            this.serviceBusNamespaceManager.CreateSubscription( description );

            // ReceiveAndDelete removes each message on receipt, so a message whose handling throws
            // is not redelivered.
            this.subscription = SubscriptionClient.CreateFromConnectionString( connectionString, this.topic.Path, this.subscriptionName, ReceiveMode.ReceiveAndDelete );

            this.receiverThread = new Thread( this.ProcessMessages ) { Name = this.GetType().Name };
            this.receiverThread.Start();
        }

        private void ProcessMessages()
        {
            while ( !this.isStopped )
            {
                try
                {
                    var message = this.subscription.Receive();

                    // No message arrived, so the loop re-checks isStopped before waiting again.
                    if ( message == null )
                        continue;


                    var body = message.GetBody<string>();

                    // Bodies without the prefix are ignored.
                    if ( body.StartsWith( prefix ) )
                    {
                        this.OnDependencyInvalidationReceived( body.Substring( prefix.Length ) );
                    }
                }
                catch ( Exception e )
                {
                    Console.WriteLine( e );
                    // Protect the loop against exceptions
                }
            }
        }


        public override void PublishDependencyInvalidation( string key )
        {
            this.topic.Send( new BrokeredMessage( prefix + key ) );
        }

        public override void Dispose()
        {
            // The flag is set before the subscription closes, so the receiver loop exits rather
            // than retrying.
            this.isStopped = true;
            this.subscription.Close();
            this.topic.Close();
            this.serviceBusNamespaceManager.DeleteSubscription( this.topic.Path, this.subscriptionName );
            this.receiverThread.Join();
        }

        ~ServiceBusInvalidationBroker()
        {
            if ( !this.isStopped )
                this.Dispose();
        }
    }
}
