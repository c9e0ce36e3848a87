using System;
using System.Collections.Generic;
using System.Threading;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Sink of every message of a build: counts them by severity and hands them to the host through the
    /// <see cref="Message"/> event. The current messenger is also the runtime library's message sink, so that
    /// messages written through any <see cref="MessageSource"/> reach it.
    /// </summary>
    public sealed class Messenger : MarshalByRefObject, IMessageSink
    {
        private static Messenger current;

        private int errorCount;
        private int warningCount;
        private int fatalCount;

        /// <summary>
        /// Gets or sets the messenger of the current build.
        /// </summary>
        public static Messenger Current
        {
            get => current;
            set
            {
                current = value;
                MessageSource.MessageSink = value;
            }
        }

        /// <summary>
        /// Raised for every message that is not disabled, after escalation.
        /// </summary>
        public event EventHandler<MessageEventArgs> Message;

        public int ErrorCount => this.errorCount;

        public int WarningCount => this.warningCount;

        public int FatalCount => this.fatalCount;

        /// <summary>
        /// Identifiers of messages that are dropped.
        /// </summary>
        internal ICollection<string> DisabledMessages { get; set; }

        /// <summary>
        /// Identifiers of warnings that are raised to errors (<c>*</c> for all warnings).
        /// </summary>
        internal ICollection<string> EscalatedMessages { get; set; }

        public void Write( Message message )
        {
            if ( message == null )
                throw new ArgumentNullException( nameof(message) );

            if ( message.MessageId != null && this.DisabledMessages != null && this.DisabledMessages.Contains( message.MessageId ) &&
                 message.Severity < SeverityType.Error )
            {
                return;
            }

            if ( message.Severity == SeverityType.Warning && this.EscalatedMessages != null &&
                 ( this.EscalatedMessages.Contains( "*" ) || ( message.MessageId != null && this.EscalatedMessages.Contains( message.MessageId ) ) ) )
            {
                message = new Message( message.Location, SeverityType.Error, message.MessageId, message.MessageText, message.HelpLink,
                                       message.Source, message.InnerException );
            }

            switch ( message.Severity )
            {
                case SeverityType.Warning:
                    Interlocked.Increment( ref this.warningCount );
                    break;

                case SeverityType.Error:
                case SeverityType.ConfigurationError:
                    Interlocked.Increment( ref this.errorCount );
                    break;

                case SeverityType.Fatal:
                    Interlocked.Increment( ref this.fatalCount );
                    break;
            }

            this.Message?.Invoke( this, new MessageEventArgs( message ) );
        }
    }
}
