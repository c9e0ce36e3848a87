using System;
using System.Globalization;
using System.Text;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// A message (error, warning, information) emitted by build-time code and received by an <see cref="IMessageSink"/>.
    /// </summary>
    [Serializable]
    public class Message
    {
        private MessageLocation location;

        public Message( SeverityType severity, string messageId, string messageText, string helpLink, string source,
                        string locationFile, int locationStartLine, int locationStartColumn, int locationEndLine,
                        int locationEndColumn, Exception innerException )
            : this( MessageLocation.Explicit( locationFile, locationStartLine, locationStartColumn, locationEndLine, locationEndColumn ),
                    severity, messageId, messageText, helpLink, source, innerException )
        {
        }

        public Message( MessageLocation location, SeverityType severity, string messageId, string messageText,
                        string helpLink, string source, Exception innerException )
        {
            this.Location = location;
            this.Severity = severity;
            this.MessageId = messageId;
            this.MessageText = messageText;
            this.HelpLink = helpLink;
            this.Source = source;
            this.InnerException = innerException;
        }

        public SeverityType Severity { get; private set; }

        public string MessageId { get; private set; }

        public string MessageText { get; private set; }

        public string HelpLink { get; private set; }

        /// <summary>
        /// Gets the name of the message source that emitted the message.
        /// </summary>
        public string Source { get; private set; }

        /// <summary>
        /// Gets or sets the location of the message (never <c>null</c>: <see cref="MessageLocation.Unknown"/> stands for none).
        /// </summary>
        public MessageLocation Location
        {
            get { return this.location; }
            set { this.location = value ?? MessageLocation.Unknown; }
        }

        public Exception InnerException { get; private set; }

        /// <summary>
        /// Writes a message whose format string is given by the caller to the current message sink
        /// (<see cref="MessageSource.MessageSink"/>).
        /// </summary>
        public static void Write( MessageLocation location, SeverityType severity, string messageId, string messageFormat, params object[] arguments )
        {
            string text = MessageSource.FormatText( messageFormat, arguments );
            MessageSource.Send( new Message( location, severity, messageId, text, null, null, null ) );
        }

        /// <summary>
        /// Writes a message about a code element (see <see cref="MessageLocation.Of"/>).
        /// </summary>
        public static void Write( object codeElement, SeverityType severity, string messageId, string messageFormat, params object[] arguments )
        {
            Write( MessageLocation.Of( codeElement ), severity, messageId, messageFormat, arguments );
        }

        /// <summary>
        /// Gets the messages of an exception and of its inner exceptions, outermost first.
        /// </summary>
        public static string GetExceptionStackMessage( Exception exception )
        {
            StringBuilder builder = new StringBuilder();
            for ( Exception e = exception; e != null; e = e.InnerException )
            {
                if ( builder.Length > 0 )
                    builder.Append( " ---> " );
                builder.Append( e.GetType().Name );
                builder.Append( ": " );
                builder.Append( e.Message );
            }

            return builder.ToString();
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            string location = this.Location.ToString();
            if ( location.Length > 0 )
            {
                builder.Append( location );
                builder.Append( ": " );
            }

            builder.Append( this.Severity.ToString().ToLowerInvariant() );
            if ( this.MessageId != null )
            {
                builder.Append( ' ' );
                builder.Append( this.MessageId );
            }

            builder.Append( ": " );
            builder.Append( this.MessageText );
            return builder.ToString();
        }
    }
}
