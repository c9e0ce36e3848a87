using System;
using System.Collections.Generic;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// The sink of every message of a build. It drops the disabled warnings, turns the escalated warnings into errors,
    /// counts the messages by severity and hands each to the host (<see cref="Message"/> event).
    /// </summary>
    public sealed class Messenger : MarshalByRefObject, IMessageSink
    {
        private int errorCount, warningCount, fatalCount;

        /// <summary>
        /// Gets or sets the messenger of the build running in this application domain.
        /// </summary>
        public static Messenger Current { get; set; }

        public event EventHandler<MessageEventArgs> Message;

        public int ErrorCount => this.errorCount;

        public int WarningCount => this.warningCount;

        public int FatalCount => this.fatalCount;

        /// <summary>
        /// Identifiers of the messages to drop (<c>/D:id</c>); errors are never dropped.
        /// </summary>
        internal ICollection<string> DisabledMessages { get; set; }

        /// <summary>
        /// Identifiers of the warnings to report as errors (<c>/S:id</c>, <c>*</c> for all).
        /// </summary>
        internal ICollection<string> EscalatedMessages { get; set; }

        public void Write( PostSharp.Extensibility.Message message )
        {
            if ( message == null )
                throw new ArgumentNullException( nameof(message) );

            if ( message.Severity < SeverityType.Error && message.MessageId != null && this.DisabledMessages != null &&
                 this.DisabledMessages.Contains( message.MessageId ) )
                return;

            if ( message.Severity == SeverityType.Warning && this.EscalatedMessages != null &&
                 ( this.EscalatedMessages.Contains( "*" ) || ( message.MessageId != null && this.EscalatedMessages.Contains( message.MessageId ) ) ) )
            {
                message = new PostSharp.Extensibility.Message( message.Location, SeverityType.Error, message.MessageId, message.MessageText,
                                                               message.HelpLink, message.Source, message.InnerException );
            }

            switch ( message.Severity )
            {
                case SeverityType.Warning:
                    System.Threading.Interlocked.Increment( ref this.warningCount );
                    break;

                case SeverityType.Error:
                case SeverityType.ConfigurationError:
                    System.Threading.Interlocked.Increment( ref this.errorCount );
                    break;

                case SeverityType.Fatal:
                    System.Threading.Interlocked.Increment( ref this.fatalCount );
                    break;
            }

            this.Message?.Invoke( this, new MessageEventArgs( message ) );
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
