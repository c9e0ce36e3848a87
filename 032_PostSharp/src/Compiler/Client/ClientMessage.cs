/*
 * Serializable diagnostic record carrying a severity, an id, an optional source range, a help link
 * and text. ToString renders it as a compiler-style line, with the location shape chosen by which
 * coordinates are non-zero.
 */
#region Usings

using System;
using PostSharp.Sdk.Utilities;

#endregion

namespace PostSharp.Compiler.Client
{
    [Serializable]
    public sealed class ClientMessage
    {
        /// <summary>
        /// Throws ArgumentNullException for empty text as well as null.
        /// </summary>
        internal ClientMessage( ClientMessageSeverity severity, string messageId, string messageText, string helpLink, string source,
                                string locationFile, int locationStartLine,
                                int locationStartColumn, int locationEndLine, int locationEndColumn, string innerException )
        {
            if ( string.IsNullOrEmpty( messageText ) )
                throw new ArgumentNullException( "messageText" );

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
        /// Leaves every property at its default; the internal setters fill them later, so the text
        /// check above does not apply on this path.
        /// </summary>
        internal ClientMessage() {}

        public ClientMessageSeverity Severity { get; internal set; }

        public string MessageId { get; internal set; }

        public string LocationFile { get; internal set; }

        public int LocationStartLine { get; internal set; }

        public int LocationStartColumn { get; internal set; }

        public int LocationEndLine { get; internal set; }

        public int LocationEndColumn { get; internal set; }

        public string InnerException { get; internal set; }

        public string Source { get; internal set; }

        public string MessageText { get; internal set; }

        public string HelpLink { get; internal set; }


        /// <summary>
        /// Zero means an absent coordinate, and the tests run in order. A non-zero end column
        /// always yields the full "file(l,c-l,c)" form; an end line without a start column yields
        /// "file(l-l)". Example: file a.cs, start 5,3 and ends 0 gives "a.cs(5,3): error ID: text".
        /// ImportantInfo prints as "message", other severities as their lowercased names, and the
        /// prefix goes only before the text.
        /// </summary>
        public string ToString( string prefix )
        {
            string format;

            if ( this.LocationEndColumn != 0 )
                format = "{0}({1},{2}-{3},{4}): {5} {6}: {7}";
            else if ( this.LocationEndLine != 0 && this.LocationStartColumn == 0 )
                format = "{0}({1}-{3}): {5} {6}: {7}";
            else if ( this.LocationStartColumn != 0 )
                format = "{0}({1},{2}): {5} {6}: {7}";
            else if ( this.LocationStartLine != 0 )
                format = "{0}({1}): {5} {6}: {7}";
            else if ( !string.IsNullOrEmpty( this.LocationFile ) )
                format = "{0}: {5} {6}: {7}";
            else
                format = "{5} {6}: {7}";

            string severity = this.Severity == ClientMessageSeverity.ImportantInfo ? "message" : this.Severity.ToString().ToLowerInvariant();

            return string.Format( format,
                                  this.LocationFile,
                                  this.LocationStartLine,
                                  this.LocationStartColumn,
                                  this.LocationEndLine,
                                  this.LocationEndColumn,
                                  severity,
                                  this.MessageId,
                                  prefix + this.MessageText );
        }

        /// <summary>
        /// Same rendering with no prefix on the text.
        /// </summary>
        public override string ToString() {
            return this.ToString( "" );
        }
        }
}
