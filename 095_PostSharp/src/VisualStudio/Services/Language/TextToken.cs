#pragma warning disable 414, 3021
using PostSharp.Patterns.Threading;
using System.Diagnostics;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    [DebuggerDisplay( "{Text} [{StartColumn}:{Line}]" )]
    public class TextToken
    {
        /// <summary>
        /// Gets the text of this token.
        /// </summary>

        public string Text { get; private set; }

        /// <summary>
        /// Gets the 0-based column offset of this token in a line of text.
        /// </summary>
        public int StartColumn { get; private set; }

        /// <summary>
        /// Gets the 0-based line index of this token in a text document.
        /// </summary>
        public int Line { get; private set; }

        protected TextToken( string text, int line, int offset )
        {
            this.Text = text;
            this.StartColumn = offset;
            this.Line = line;
        }
    }
}
