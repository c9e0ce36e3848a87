using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Location of a <see cref="Message"/>: a code element (a reflection object, a <c>LocationInfo</c> or a
    /// declaration of the weaver's code model), or an explicit position in a file.
    /// </summary>
    [Serializable]
    public sealed class MessageLocation
    {
        /// <summary>
        /// Location of messages that belong to no code element and no file.
        /// </summary>
        public static readonly MessageLocation Unknown = new MessageLocation( null, null, 0, 0, 0, 0 );

        // Code elements are objects of the current build; they don't travel with the message.
        [NonSerialized]
        private readonly object codeElement;

        private MessageLocation( object codeElement, string file, int startLine, int startColumn, int endLine, int endColumn )
        {
            this.codeElement = codeElement;
            this.File = file;
            this.StartLine = startLine;
            this.StartColumn = startColumn;
            this.EndLine = endLine;
            this.EndColumn = endColumn;
        }

        /// <summary>
        /// Gets the location of a code element; <see cref="Unknown"/> for <c>null</c>.
        /// </summary>
        public static MessageLocation Of( object codeElement )
        {
            if ( codeElement == null )
                return Unknown;

            return codeElement as MessageLocation ?? new MessageLocation( codeElement, null, 0, 0, 0, 0 );
        }

        /// <summary>
        /// Gets the location of a file.
        /// </summary>
        public static MessageLocation Explicit( string file )
        {
            return new MessageLocation( null, file, 0, 0, 0, 0 );
        }

        /// <summary>
        /// Gets the location of a position in a file.
        /// </summary>
        public static MessageLocation Explicit( string file, int line, int column )
        {
            return new MessageLocation( null, file, line, column, line, column );
        }

        /// <summary>
        /// Gets the location of a range in a file.
        /// </summary>
        public static MessageLocation Explicit( string file, int startLine, int startColumn, int endLine, int endColumn )
        {
            return new MessageLocation( null, file, startLine, startColumn, endLine, endColumn );
        }

        /// <summary>
        /// Gets the code element the message is about, or <c>null</c>.
        /// </summary>
        public object CodeElement => this.codeElement;

        public string File { get; }

        public int StartLine { get; }

        public int StartColumn { get; }

        public int EndLine { get; }

        public int EndColumn { get; }

        public override string ToString()
        {
            if ( this.File != null )
            {
                return this.StartLine > 0 ? $"{this.File}({this.StartLine},{this.StartColumn})" : this.File;
            }

            return this.codeElement?.ToString() ?? "";
        }
    }
}
