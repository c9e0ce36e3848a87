/*
 * Records a piece of text with the line and column where it begins; the private setters are
 * assigned only in the constructor, so an instance keeps its values.
 */
#pragma warning disable 67
#pragma warning disable 169
#pragma warning disable 414
#pragma warning disable 649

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
            Text = text;
            // The constructor's offset argument is stored as the start column.
            StartColumn = offset;
            Line = line;
        }

        public string Text { get; private set; }

        public int StartColumn { get; private set; }

        public int Line { get; private set; }
    }
}
