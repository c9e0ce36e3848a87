/*
 * Holds a fixed span on one source line: a line number with start and end columns, where each
 * constructor sets the end column to the start column plus a length.
 */
using EnvDTE;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.Model.Code
{
    public sealed class CodeLocation
    {
        public CodeLocation( int line, int startColumn, int endColumn )
        {
            Line = line;
            StartColumn = startColumn;
            EndColumn = endColumn;
        }

        /// <summary>
        /// EnvDTE's LineCharOffset becomes the start column, so offset 5 with length 3 gives
        /// columns 5 to 8.
        /// </summary>
        public CodeLocation( TextPoint point, int length ) : this( point.Line, point.LineCharOffset, point.LineCharOffset + length )
        {
        }

        public CodeLocation( TextToken textToken ) : this( textToken.Line, textToken.StartColumn, textToken.StartColumn + textToken.Text.Length )
        {
        }

        public int Line { get; private set; }

        public int StartColumn { get; private set; }

        public int EndColumn { get; private set; }
    }
}
