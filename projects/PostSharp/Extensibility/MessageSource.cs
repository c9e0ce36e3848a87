using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Writes messages whose texts come from an <see cref="IMessageDispenser"/>, by identifier, to the current
    /// <see cref="MessageSink"/>.
    /// </summary>
    public class MessageSource
    {
        private readonly string source;
        private readonly IMessageDispenser messageDispenser;

        public MessageSource( string source, IMessageDispenser messageDispenser )
        {
            this.source = source;
            this.messageDispenser = messageDispenser ?? throw new ArgumentNullException( nameof(messageDispenser) );
        }

        /// <summary>
        /// Gets or sets the sink that receives all messages (the weaver's messenger during a build).
        /// </summary>
        public static IMessageSink MessageSink { get; set; }

        /// <summary>
        /// Gets or sets the formatter of message texts, or <c>null</c> for plain <see cref="string.Format(IFormatProvider,string,object[])"/>.
        /// </summary>
        public static IMessageFormatter Formatter { get; set; }

        /// <summary>
        /// Creates a message whose text is the dispenser's text for <paramref name="messageId"/>, formatted with
        /// <paramref name="arguments"/>.
        /// </summary>
        public Message CreateMessage( MessageLocation location, SeverityType severity, string messageId, Exception innerException,
                                      params object[] arguments )
        {
            return new Message( location, severity, messageId, this.GetMessageText( messageId, arguments ), null, this.source,
                                innerException );
        }

        public void Write( MessageLocation location, SeverityType severity, string messageId, Exception innerException,
                           object[] arguments )
        {
            WriteMessage( this.CreateMessage( location, severity, messageId, innerException, arguments ) );
        }

        public void Write( MessageLocation location, SeverityType severity, string messageId, params object[] arguments )
        {
            this.Write( location, severity, messageId, null, arguments );
        }

        public void Write( SeverityType severity, string messageId, params object[] arguments )
        {
            this.Write( MessageLocation.Unknown, severity, messageId, null, arguments );
        }

        /// <summary>
        /// Writes a message about a code element (a reflection object or a <c>LocationInfo</c>).
        /// </summary>
        public void Write( object codeElement, SeverityType severity, string messageId, params object[] arguments )
        {
            this.Write( MessageLocation.Of( codeElement ), severity, messageId, null, arguments );
        }

        private string GetMessageText( string messageId, object[] arguments )
        {
            string format = this.messageDispenser.GetMessage( messageId );

            if ( format != null )
                return FormatText( format, arguments );

            // No text for this identifier: the message says the identifier and its arguments.
            StringBuilder builder = new StringBuilder( messageId );

            if ( arguments != null && arguments.Length > 0 )
            {
                builder.Append( ": " );

                for ( int i = 0; i < arguments.Length; i++ )
                {
                    if ( i > 0 )
                        builder.Append( ", " );

                    builder.Append( arguments[i] );
                }
            }

            return builder.ToString();
        }

        internal static string FormatText( string format, object[] arguments )
        {
            if ( format == null || arguments == null || arguments.Length == 0 )
                return format;

            IMessageFormatter formatter = Formatter;

            return formatter != null
                ? formatter.Format( CultureInfo.InvariantCulture, format, arguments )
                : string.Format( CultureInfo.InvariantCulture, format, arguments );
        }

        internal static void WriteMessage( Message message )
        {
            IMessageSink sink = MessageSink;

            if ( sink != null )
            {
                sink.Write( message );
            }
            else
            {
                Trace.WriteLine( message.ToString() );
            }
        }
    }
}
