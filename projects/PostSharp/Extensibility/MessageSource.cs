using System;
using System.Globalization;
using System.Linq;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Emits the messages of one family: builds each <see cref="Message"/> from its identifier (whose format string
    /// the <see cref="IMessageDispenser"/> gives) and its arguments, and writes it to the current
    /// <see cref="MessageSink"/>. Writing a <see cref="SeverityType.Fatal"/> message throws a <see cref="MessageException"/>.
    /// </summary>
    public class MessageSource : IMessageSink
    {
        private readonly IMessageDispenser dispenser;

        public MessageSource( string name, IMessageDispenser dispenser )
        {
            this.Name = name;
            this.dispenser = dispenser;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Gets or sets the sink that receives every message. Without one, messages are written to the standard
        /// error stream.
        /// </summary>
        public static IMessageSink MessageSink { get; set; }

        /// <summary>
        /// Gets or sets the formatter of message texts; without one, texts are formatted with the invariant culture.
        /// </summary>
        public static IMessageFormatter Formatter { get; set; }

        public Message CreateMessage( MessageLocation location, SeverityType severity, string messageId, Exception innerException, params object[] arguments )
        {
            string format = this.dispenser != null ? this.dispenser.GetMessage( messageId ) : null;
            string text;
            if ( format != null )
            {
                text = FormatText( format, arguments );
            }
            else
            {
                // No text is known for this identifier: the message carries the identifier and the arguments.
                text = arguments == null || arguments.Length == 0
                    ? messageId
                    : messageId + ": " + string.Join( ", ", arguments.Select( a => a == null ? "null" : a.ToString() ) );
            }

            return new Message( location, severity, messageId, text, null, this.Name, innerException );
        }

        public void Write( MessageLocation location, SeverityType severity, string messageId, Exception innerException, params object[] arguments )
        {
            Send( this.CreateMessage( location, severity, messageId, innerException, arguments ) );
        }

        public void Write( MessageLocation location, SeverityType severity, string messageId, params object[] arguments )
        {
            this.Write( location, severity, messageId, (Exception) null, arguments );
        }

        /// <summary>
        /// Writes a message about a code element (see <see cref="MessageLocation.Of"/>).
        /// </summary>
        public void Write( object codeElement, SeverityType severity, string messageId, params object[] arguments )
        {
            this.Write( MessageLocation.Of( codeElement ), severity, messageId, (Exception) null, arguments );
        }

        public void Write( SeverityType severity, string messageId, params object[] arguments )
        {
            this.Write( MessageLocation.Unknown, severity, messageId, (Exception) null, arguments );
        }

        /// <summary>
        /// Writes a message built elsewhere to the current sink.
        /// </summary>
        public void Write( Message message )
        {
            Send( message );
        }

        internal static string FormatText( string format, object[] arguments )
        {
            if ( arguments == null || arguments.Length == 0 )
                return format;

            IMessageFormatter formatter = Formatter;
            if ( formatter != null )
                return formatter.Format( CultureInfo.InvariantCulture, format, arguments );

            try
            {
                return string.Format( CultureInfo.InvariantCulture, format, arguments );
            }
            catch ( FormatException e )
            {
                return "Cannot format the message \"" + format + "\": " + e.Message;
            }
        }

        internal static void Send( Message message )
        {
            IMessageSink sink = MessageSink;
            if ( sink != null )
                sink.Write( message );
            else
                System.Console.Error.WriteLine( message.ToString() );

            if ( message.Severity == SeverityType.Fatal )
                throw new MessageException( message );
        }
    }
}
