using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// A message emitted by the compiler, cached in <see cref="CompilerClientAdapter"/> and emitted
    /// to the real client later.
    /// </summary>
    [Serializable]
    public sealed class ClientMessage
    {
        // Default constructor is needed for XmlSerializer.

        internal ClientMessage(
            ClientMessageSeverity severity,
            string messageId,
            string messageText,
            string helpLink,
            string source,
            string locationFile,
            int locationStartLine,
            int locationStartColumn,
            int locationEndLine,
            int locationEndColumn,
            string innerException )
        {
            // Empty text is rejected along with null, and both throw ArgumentNullException.
            if ( string.IsNullOrEmpty( messageText ) )
                throw new ArgumentNullException( nameof( messageText ) );

            this.Source = source;
            this.Severity = severity;
            this.MessageId = messageId;
            this.LocationFile = locationFile;
            this.LocationStartLine = locationStartLine;
            this.LocationStartColumn = locationStartColumn;
            this.LocationEndLine = locationEndLine;
            this.LocationEndColumn = locationEndColumn;
            this.InnerException = innerException;
            this.HelpLink = helpLink;
            this.MessageText = messageText;
        }

        internal ClientMessage()
        {
        }

        /// <summary>
        /// Gets the severity of the current message.
        /// </summary>
        [SuppressMessage( "Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "All fields of derived classes are set later." )]
        public ClientMessageSeverity Severity { get; internal set; }

        /// <summary>
        /// Gets the message id of the client message.
        /// </summary>
        public string MessageId { get; internal set; }

        /// <summary>
        /// Gets the file to which the message is related.
        /// </summary>
        public string LocationFile { get; internal set; }

        /// <summary>
        /// Gets the starting line in the file the message refers to.
        /// </summary>
        public int LocationStartLine { get; internal set; }

        /// <summary>
        /// Gets the starting column in the file the message refers to.
        /// </summary>
        public int LocationStartColumn { get; internal set; }

        /// <summary>
        /// Gets the ending line in the file the message refers to.
        /// </summary>
        public int LocationEndLine { get; internal set; }

        /// <summary>
        /// Gets the ending column in the file the message refers to.
        /// </summary>
        public int LocationEndColumn { get; internal set; }

        /// <summary>
        /// Gets a stringified version of an exception associated to this message.
        /// </summary>
        public string InnerException { get; internal set; }

        /// <summary>
        /// Gets the origin of the message.
        /// </summary>
        public string Source { get; internal set; }

        /// <summary>
        /// Gets the text of the current message.
        /// </summary>
        public string MessageText { get; internal set; }

        /// <summary>
        /// Gets a help link to the error encountered.
        /// </summary>
        public string HelpLink { get; internal set; }

        /// <summary>
        /// Returns a human-readable diagnostic message similar to those emitted by the MSBuild engine.
        /// </summary>
        public string ToString( string prefix )
        {
            string format;
            // Zero in a line or column means absent, and the first matching branch picks the most
            // detailed location. Every format keeps the fixed argument indices below, so unused
            // arguments are skipped. For example, a.cs from 3,5 to 4,9 gives "a.cs(3,5-4,9): "
            // followed by the severity, id and text.
            if ( this.LocationEndColumn != 0 )
            {
                format = "{0}({1},{2}-{3},{4}): {5} {6}: {7}";
            }
            else if ( this.LocationEndLine != 0 && this.LocationStartColumn == 0 )
            {
                // This is a line range without columns, as in "a.cs(3-4): ...". If a start column
                // is set but no end column, the next branch wins and the end line is dropped.
                format = "{0}({1}-{3}): {5} {6}: {7}";
            }
            else if ( this.LocationStartColumn != 0 )
            {
                format = "{0}({1},{2}): {5} {6}: {7}";
            }
            else if ( this.LocationStartLine != 0 )
            {
                format = "{0}({1}): {5} {6}: {7}";
            }
            else if ( !string.IsNullOrEmpty( this.LocationFile ) )
            {
                // If the file is known but there is no line, the location is the file name alone.
                format = "{0}: {5} {6}: {7}";
            }
            else
            {
                // With no location, only the severity, id and text are printed.
                format = "{5} {6}: {7}";
            }

            // ImportantInfo prints as "message", the engine's word for informational output. Other
            // severities print their enum name in lower case.
            var severity = this.Severity == ClientMessageSeverity.ImportantInfo ? "message" : this.Severity.ToString().ToLowerInvariant();

            // The invariant culture keeps the numbers free of culture-specific formatting. The
            // prefix goes before the text, after the message id.
            var messageText = string.Format(
                CultureInfo.InvariantCulture,
                format,
                this.LocationFile,
                this.LocationStartLine,
                this.LocationStartColumn,
                this.LocationEndLine,
                this.LocationEndColumn,
                severity,
                this.MessageId,
                prefix + this.MessageText );
            return messageText;
        }

        public override string ToString()
        {
            // This gives the same output with no prefix.
            return ToString( "" );
        }
    }
}
