/*
 * Describes a span on a single line by its line number and start and end columns. The end column
 * is one past the last character, and the values cannot change after construction.
 */
using EnvDTE;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.Model.Code
{
    public sealed class TextBufferRange
    {
        public TextBufferRange(int line, int startColumn, int endColumn)
        {
            this.Line = line;
            this.StartColumn = startColumn;
            this.EndColumn = endColumn;
        }

        /// <summary>
        /// Takes the start from the point's LineCharOffset, so a point at offset 4 with length 3
        /// gives columns 4 to 7.
        /// </summary>
        public TextBufferRange(TextPoint point, int length)
            : this(point.Line, point.LineCharOffset, point.LineCharOffset + length)
        {
        }

        /// <summary>
        /// Uses the length of the token text, so the range covers exactly that token on its line.
        /// </summary>
        public TextBufferRange(TextToken textToken)
            : this(textToken.Line, textToken.StartColumn, textToken.StartColumn + textToken.Text.Length)
        {
        }

        public int Line { get; private set; }
        public int StartColumn { get; private set; }
        public int EndColumn { get; private set; }
    }
}
