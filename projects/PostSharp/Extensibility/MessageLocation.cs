using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Location of a <see cref="Message"/>: either a position in a source file, or a code element (a reflection
    /// object, a <see cref="PostSharp.Reflection.LocationInfo"/>, or a declaration of the weaver's code model) that a
    /// message sink may resolve into a file position later.
    /// </summary>
    [Serializable]
    public class MessageLocation
    {
        /// <summary>
        /// The location of messages that have none.
        /// </summary>
        public static readonly MessageLocation Unknown = new MessageLocation( null, null, 0, 0, 0, 0 );

        private MessageLocation( object codeElement, string file, int startLine, int startColumn, int endLine, int endColumn )
        {
            this.CodeElement = codeElement;
            this.File = file;
            this.StartLine = startLine;
            this.StartColumn = startColumn;
            this.EndLine = endLine;
            this.EndColumn = endColumn;
        }

        /// <summary>
        /// Gets the location of a code element. A <see cref="MessageLocation"/> given as code element is returned as
        /// is, and <c>null</c> gives <see cref="Unknown"/>.
        /// </summary>
        public static MessageLocation Of( object codeElement )
        {
            if ( codeElement == null )
                return Unknown;

            MessageLocation location = codeElement as MessageLocation;
            if ( location != null )
                return location;

            return new MessageLocation( codeElement, null, 0, 0, 0, 0 );
        }

        public static MessageLocation Explicit( string file )
        {
            return new MessageLocation( null, file, 0, 0, 0, 0 );
        }

        public static MessageLocation Explicit( string file, int line, int column )
        {
            return new MessageLocation( null, file, line, column, line, column );
        }

        public static MessageLocation Explicit( string file, int startLine, int startColumn, int endLine, int endColumn )
        {
            return new MessageLocation( null, file, startLine, startColumn, endLine, endColumn );
        }

        /// <summary>
        /// Gets the code element that the message is about, or <c>null</c> for a file position.
        /// </summary>
        public object CodeElement { get; private set; }

        public string File { get; private set; }

        public int StartLine { get; private set; }

        public int StartColumn { get; private set; }

        public int EndLine { get; private set; }

        public int EndColumn { get; private set; }

        public override string ToString()
        {
            if ( this.File != null )
            {
                return this.StartLine > 0
                    ? string.Format( "{0}({1},{2})", this.File, this.StartLine, this.StartColumn )
                    : this.File;
            }

            return this.CodeElement != null ? this.CodeElement.ToString() : "";
        }
    }
}
