/*
 * Holds one diagnostic produced by the compiler: its severity, identifier, text, source, help
 * link, inner exception text, and a file location given as start and end line and column.
 * Instances are read-only outside the assembly because every setter is internal. PipeMessagePacket
 * writes and reads the fields one by one to carry a message across the pipe.
 */
using System;

namespace PostSharp.Compiler.Client
{
    [Serializable]
    public sealed class ClientMessage
    {
        internal ClientMessage(ClientMessageSeverity severity, string messageId, string messageText,
                               string helpLink, string source, string locationFile, int locationStartLine,
                               int locationStartColumn, int locationEndLine, int locationEndColumn,
                               string innerException )
        {
            // An empty string is rejected the same way as null, and both throw
            // ArgumentNullException. A message built by this constructor therefore always has
            // visible text.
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
        /// This constructor skips the text check. PipeMessagePacket.ReadContent uses it with an
        /// object initializer, so a message received from the pipe can arrive with empty text.
        /// </summary>
        internal ClientMessage()
        {
        }

        public ClientMessageSeverity Severity { get; internal set; }
        public string MessageId { get; internal set; }
        public string LocationFile { get; internal set; }
        public int LocationStartLine { get; internal set; }
        public int LocationStartColumn { get; internal set; }
        public int LocationEndLine { get; internal set; }
        public int LocationEndColumn { get; internal set; }
        public string InnerException { get; internal set; }
        public string Source { get; internal set;  }
        public string MessageText { get; internal set;  }
        public string HelpLink { get; internal set; }
        
    }
}
