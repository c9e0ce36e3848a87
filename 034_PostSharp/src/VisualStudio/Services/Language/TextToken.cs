/*
 * An immutable record of a token's text, line and starting column. The constructor's offset
 * argument becomes StartColumn, and the debugger view shows the column before the line.
 */
using System.Diagnostics;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Language
{
    [DebuggerDisplay("{Text} [{StartColumn}:{Line}]")]
    [Immutable]
    public class TextToken
    {
        public TextToken(string text, int line, int offset)
        {
            this.Text = text;
            this.StartColumn = offset;
            this.Line = line;
        }

        public string Text { get; private set; }
        public int StartColumn { get; private set; }
        public int Line { get; private set; }
    }
}
