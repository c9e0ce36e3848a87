// Stands in for the Azure Service Bus service itself (a cloud service that can't be had here): the namespaces, their
// topics and the subscriptions of each topic, kept in this process. A namespace is found by the Endpoint of the
// connection string; a topic is there once a client names it. Each subscription is a queue of messages that a
// sent message is copied to; a subscription that nobody received from for longer than its AutoDeleteOnIdle is
// deleted at the next send.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.ServiceBus.Messaging
{
    internal static class ServiceBusService
    {
        private static readonly Dictionary<string, Dictionary<string, Topic>> namespaces = new Dictionary<string, Dictionary<string, Topic>>( StringComparer.OrdinalIgnoreCase );

        public static Topic GetTopic( string endpoint, string path )
        {
            if ( string.IsNullOrEmpty( endpoint ) )
            {
                throw new ArgumentException( "The connection string has no Endpoint." );
            }

            lock ( namespaces )
            {
                if ( !namespaces.TryGetValue( endpoint, out var topics ) )
                {
                    namespaces.Add( endpoint, topics = new Dictionary<string, Topic>( StringComparer.OrdinalIgnoreCase ) );
                }

                // A topic that was never created is added here on first use, so any path works in
                // this stub; the Azure Service Bus service needs the topic to exist already and
                // rejects a send to a topic that does not exist.
                if ( !topics.TryGetValue( path, out var topic ) )
                {
                    topics.Add( path, topic = new Topic() );
                }

                return topic;
            }
        }

        internal sealed class Topic
        {
            private readonly Dictionary<string, Subscription> subscriptions = new Dictionary<string, Subscription>( StringComparer.OrdinalIgnoreCase );

            public void AddSubscription( string name, TimeSpan autoDeleteOnIdle )
            {
                lock ( this.subscriptions )
                {
                    if ( this.subscriptions.ContainsKey( name ) )
                    {
                        throw new InvalidOperationException( $"The subscription '{name}' exists already." );
                    }

                    this.subscriptions.Add( name, new Subscription( autoDeleteOnIdle ) );
                }
            }

            public Subscription GetSubscription( string name )
            {
                lock ( this.subscriptions )
                {
                    if ( !this.subscriptions.TryGetValue( name, out var subscription ) )
                    {
                        throw new InvalidOperationException( $"The subscription '{name}' does not exist." );
                    }

                    return subscription;
                }
            }

            public void DeleteSubscription( string name )
            {
                lock ( this.subscriptions )
                {
                    if ( this.subscriptions.TryGetValue( name, out var subscription ) )
                    {
                        this.subscriptions.Remove( name );
                        subscription.Close();
                    }
                }
            }

            public void Send( object body )
            {
                var idle = new List<string>();
                lock ( this.subscriptions )
                {
                    foreach ( var pair in this.subscriptions )
                    {
                        // Idle subscriptions are looked for only while a message is sent, so
                        // without sends they are never deleted in this stub; the Azure service
                        // deletes a subscription once its AutoDeleteOnIdle has passed, whether or
                        // not anything is sent.
                        if ( pair.Value.IsIdle )
                        {
                            idle.Add( pair.Key );
                        }
                        else
                        {
                            pair.Value.Enqueue( new BrokeredMessage( body ) );
                        }
                    }
                }

                idle.ForEach( this.DeleteSubscription );
            }
        }

        internal sealed class Subscription
        {
            private readonly Queue<BrokeredMessage> messages = new Queue<BrokeredMessage>();
            private readonly TimeSpan autoDeleteOnIdle;
            private DateTime lastReceive = DateTime.UtcNow;
            private bool closed;

            public Subscription( TimeSpan autoDeleteOnIdle )
            {
                this.autoDeleteOnIdle = autoDeleteOnIdle;
            }

            public bool IsIdle
            {
                get
                {
                    lock ( this.messages )
                    {
                        return DateTime.UtcNow - this.lastReceive > this.autoDeleteOnIdle;
                    }
                }
            }

            public void Enqueue( BrokeredMessage message )
            {
                lock ( this.messages )
                {
                    this.messages.Enqueue( message );
                    Monitor.PulseAll( this.messages );
                }
            }

            // Waits for a message; returns null when the wait is over or the subscription is closed.
            public BrokeredMessage Receive( TimeSpan serverWaitTime, Func<bool> isClientClosed )
            {
                DateTime end = DateTime.UtcNow + serverWaitTime;
                lock ( this.messages )
                {
                    while ( true )
                    {
                        this.lastReceive = DateTime.UtcNow;

                        if ( this.closed || isClientClosed() )
                        {
                            return null;
                        }

                        if ( this.messages.Count > 0 )
                        {
                            return this.messages.Dequeue();
                        }

                        TimeSpan left = end - DateTime.UtcNow;
                        if ( left <= TimeSpan.Zero )
                        {
                            return null;
                        }

                        Monitor.Wait( this.messages, left );
                    }
                }
            }

            // Wakes the receivers, e.g. when a client is closed.
            public void Wake()
            {
                lock ( this.messages )
                {
                    Monitor.PulseAll( this.messages );
                }
            }

            public void Close()
            {
                lock ( this.messages )
                {
                    this.closed = true;
                    Monitor.PulseAll( this.messages );
                }
            }
        }
    }
}
