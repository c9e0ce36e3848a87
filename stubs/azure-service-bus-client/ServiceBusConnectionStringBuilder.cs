// Stands in for Microsoft.ServiceBus.ServiceBusConnectionStringBuilder of the Azure Service Bus client (package
// WindowsAzure.ServiceBus, not served): reads and writes a connection string of the form
// "Endpoint=sb://<namespace>/;SharedAccessKeyName=...;SharedAccessKey=...;EntityPath=<topic>".
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.ServiceBus
{
    /// <summary>
    /// The parts of a Service Bus connection string.
    /// </summary>
    public sealed class ServiceBusConnectionStringBuilder
    {
        private const string endpointName = "Endpoint";
        private const string entityPathName = "EntityPath";
        private readonly List<KeyValuePair<string, string>> parts = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Initializes a builder from a connection string.
        /// </summary>
        public ServiceBusConnectionStringBuilder( string connectionString )
        {
            foreach ( string part in connectionString.Split( new[] { ';' }, StringSplitOptions.RemoveEmptyEntries ) )
            {
                int equals = part.IndexOf( '=' );
                if ( equals <= 0 )
                {
                    throw new ArgumentException( $"'{part}' is not a 'Name=Value' pair.", nameof(connectionString) );
                }

                this.Set( part.Substring( 0, equals ).Trim(), part.Substring( equals + 1 ).Trim() );
            }
        }

        /// <summary>
        /// Gets or sets the path of the entity (the topic); <c>null</c> leaves it out of the connection string.
        /// </summary>
        public string EntityPath
        {
            get => this.Get( entityPathName );
            set => this.Set( entityPathName, value );
        }

        internal string Endpoint => this.Get( endpointName );

        public override string ToString() => string.Join( ";", this.parts.Select( p => p.Key + "=" + p.Value ) );

        private string Get( string name ) => this.parts.FirstOrDefault( p => string.Equals( p.Key, name, StringComparison.OrdinalIgnoreCase ) ).Value;

        private void Set( string name, string value )
        {
            this.parts.RemoveAll( p => string.Equals( p.Key, name, StringComparison.OrdinalIgnoreCase ) );
            if ( !string.IsNullOrEmpty( value ) )
            {
                this.parts.Add( new KeyValuePair<string, string>( name, value ) );
            }
        }
    }
}
