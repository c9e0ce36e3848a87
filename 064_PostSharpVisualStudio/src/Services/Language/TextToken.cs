using System.Diagnostics;

namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// A word in a text buffer.
    /// </summary>
    [DebuggerDisplay("{Text} ({PositionInText}) [{StartColumn}:{Line}]")]
    public class TextToken
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TextToken"/> class.
        /// </summary>
        /// <param name="text">The word.</param>
        /// <param name="line">The line in the text buffer.</param>
        /// <param name="offset">The offset in the <paramref name="line"/>.</param>
        public TextToken(string text, int line, int offset)
        {
            this.Text = text;
            this.StartColumn = offset;
            this.Line = line;
        }

        /// <summary>
        /// Gets the text.
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// Gets the 0-based column of the first character of <see cref="Text"/>.
        /// </summary>
        public int StartColumn { get; private set; }


        /// <summary>
        /// Gets the 1-based line where this keyword starts.
        /// </summary>
        public int Line { get; private set; }
    }
}
