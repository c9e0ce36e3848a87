// Stands in for Microsoft.ServiceBus.NamespaceManager of the Azure Service Bus client (package WindowsAzure.ServiceBus,
// not served): creates and deletes subscriptions in the in-process service (ServiceBusService.cs).
using Microsoft.ServiceBus.Messaging;

namespace Microsoft.ServiceBus
{
    /// <summary>
    /// Manages the entities of a Service Bus namespace.
    /// </summary>
    public sealed class NamespaceManager
    {
        private readonly string endpoint;

        private NamespaceManager( string endpoint )
        {
            this.endpoint = endpoint;
        }

        /// <summary>
        /// Creates a manager of the namespace of a connection string.
        /// </summary>
        public static NamespaceManager CreateFromConnectionString( string connectionString )
            => new NamespaceManager( new ServiceBusConnectionStringBuilder( connectionString ).Endpoint );

        /// <summary>
        /// Creates a subscription to a topic.
        /// </summary>
        public void CreateSubscription( SubscriptionDescription description )
            => ServiceBusService.GetTopic( this.endpoint, description.TopicPath ).AddSubscription( description.Name, description.AutoDeleteOnIdle );

        /// <summary>
        /// Deletes a subscription; its receivers get no more messages.
        /// </summary>
        public void DeleteSubscription( string topicPath, string name )
            => ServiceBusService.GetTopic( this.endpoint, topicPath ).DeleteSubscription( name );
    }
}
