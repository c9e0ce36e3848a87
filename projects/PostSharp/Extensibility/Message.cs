/*
 * Holds one build message: its severity, identifier, text, help link, source, location and inner
 * exception. Both constructors end in the location-based one, and the file-position constructor
 * first turns its coordinates into a range location. The static Write overloads format the text
 * with MessageSource.FormatText and pass the message to MessageSource.WriteMessage, which goes to
 * the current sink, or to Trace when no sink is set. ToString renders the message as one line.
 */
using System;
using System.Globalization;
using System.Text;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// A message (error, warning, information) emitted while a project is built, or by user code through
    /// <see cref="Write(MessageLocation,SeverityType,string,string,object[])"/>.
    /// </summary>
    [Serializable]
    public class Message
    {
        /// <summary>
        /// The file coordinates become a MessageLocation.Explicit range, so the file is kept as a
        /// location, not as a code element.
        /// </summary>
        public Message( SeverityType severity, string messageId, string messageText, string helpLink, string source,
                        string locationFile, int locationLine, int locationColumn, int locationEndLine, int locationEndColumn,
                        Exception innerException )
            : this( MessageLocation.Explicit( locationFile, locationLine, locationColumn, locationEndLine, locationEndColumn ),
                    severity, messageId, messageText, helpLink, source, innerException )
        {
        }

        public Message( MessageLocation location, SeverityType severity, string messageId, string messageText, string helpLink,
                        string source, Exception innerException )
        {
            // A null location becomes Unknown, so a newly constructed message always has a
            // location.
            this.Location = location ?? MessageLocation.Unknown;
            this.Severity = severity;
            this.MessageId = messageId;
            this.MessageText = messageText;
            this.HelpLink = helpLink;
            this.Source = source;
            this.InnerException = innerException;
        }

        public MessageLocation Location { get; set; }

        public SeverityType Severity { get; }

        public string MessageId { get; }

        public string MessageText { get; }

        public string HelpLink { get; }

        public string Source { get; }

        public Exception InnerException { get; }

        /// <summary>
        /// Writes a message with its own text (formatted with <paramref name="arguments"/>) to the current sink.
        /// </summary>
        public static void Write( MessageLocation location, SeverityType severity, string messageId, string messageFormat,
                                  params object[] arguments )
        {
            // Help link and source are left null. FormatText returns the format unchanged when
            // there are no arguments, so braces in a plain text are not parsed.
            MessageSource.WriteMessage(
                new Message( location, severity, messageId, MessageSource.FormatText( messageFormat, arguments ), null, null, null ) );
        }

        /// <summary>
        /// Writes a message about a code element (a reflection object or a <c>LocationInfo</c>).
        /// </summary>
        public static void Write( object codeElement, SeverityType severity, string messageId, string messageFormat,
                                  params object[] arguments )
        {
            // MessageLocation.Of maps null to Unknown and reuses a MessageLocation passed in as
            // the code element.
            Write( MessageLocation.Of( codeElement ), severity, messageId, messageFormat, arguments );
        }

        /// <summary>
        /// Gets the messages of an exception and of its inner exceptions, one after the other.
        /// </summary>
        public static string GetExceptionStackMessage( Exception exception )
        {
            StringBuilder builder = new StringBuilder();

            // Only the InnerException chain is followed. For example, "A" wrapping "B" gives "A
            // ---> B", and a null exception gives an empty string.
            for ( Exception e = exception; e != null; e = e.InnerException )
            {
                if ( builder.Length > 0 )
                    builder.Append( " ---> " );

                builder.Append( e.Message );
            }

            return builder.ToString();
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            // Location has a public setter and may be null afterwards. A null or empty location
            // drops the prefix.
            string location = this.Location?.ToString();

            if ( !string.IsNullOrEmpty( location ) )
            {
                builder.Append( location );
                builder.Append( ": " );
            }

            // For example, a Warning with id SR0001 located at a.cs(3,5) gives "a.cs(3,5): warning
            // SR0001: text".
            builder.Append( this.Severity.ToString().ToLowerInvariant() );

            if ( !string.IsNullOrEmpty( this.MessageId ) )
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
