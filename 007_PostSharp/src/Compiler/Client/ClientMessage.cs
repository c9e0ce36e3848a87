using System;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// A message being trasferred from PostSharp Tools to PostSharp Client.
    /// </summary>
    /// <seealso cref="ClientMessageSeverity" />
    [Serializable]
    public sealed class ClientMessage
    {
        /// <summary>
        /// messageText is the only required value. The other values are stored as given, with no
        /// range check on the location numbers.
        /// </summary>
        internal ClientMessage(ClientMessageSeverity severity, string messageId, string messageText, string helpLink,
            string source, string locationFile, int locationStartLine, int locationStartColumn, int locationEndLine,
            int locationEndColumn, string innerException)
        {
            // An empty text is rejected as well as null, and both cases throw
            // ArgumentNullException.
            if (string.IsNullOrEmpty(messageText))
            {
                throw new ArgumentNullException("messageText");
            }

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

        /// <summary>
        /// Leaves every property at its default value, including a null MessageText, which the
        /// other constructor does not allow.
        /// </summary>
        internal ClientMessage()
        {
        }

        /// <summary>
        /// Gets the message severity.
        /// </summary>
        public ClientMessageSeverity Severity { get; internal set; }

        /// <summary>
        /// Gets the message identifier.
        /// </summary>
        public string MessageId { get; internal set; }

        /// <summary>
        /// Gets the name of the location file associated to the message.
        /// </summary>
        public string LocationFile { get; internal set; }

        /// <summary>
        /// Gets the starting line of the message location, an integer greater than zero.
        /// </summary>
        public int LocationStartLine { get; internal set; }

        /// <summary>
        /// Gets the starting column of the message location, an integer greater than zero.
        /// </summary>
        public int LocationStartColumn { get; internal set; }

        /// <summary>
        /// Gets the ending line of the message location. Empty when the message
        /// is not associated with a precise location in a source file.
        /// </summary>
        /// <value>The location end line.</value>
        public int LocationEndLine { get; internal set; }

        /// <summary>
        /// Gets the ending column of the message location, an integer greater than zero.
        /// </summary>
        public int LocationEndColumn { get; internal set; }

        /// <summary>
        /// Gets the inner exception of the message. This property is only set for
        /// messages reporting exceptions (build warnings or errors).
        /// </summary>
        public string InnerException { get; internal set; }

        /// <summary>
        /// Gets the name of the internal PostSharp process that has emitted the message.
        /// </summary>
        public string Source { get; internal set; }

        /// <summary>
        /// Gets the message text.
        /// </summary>
        public string MessageText { get; internal set; }

        /// <summary>
        /// Gets the URL of the web page that describes the message.
        /// </summary>
        public string HelpLink { get; internal set; }
    }
}
