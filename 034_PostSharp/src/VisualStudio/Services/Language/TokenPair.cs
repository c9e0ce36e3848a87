/*
 * An immutable pair of start and end token strings with a case-insensitivity flag. All three
 * values are set only by the constructor and are read-only afterward.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    internal class TokenPair
    {
        public TokenPair(string start, string end, bool ignoreCase)
        {
            this.TokenStart = start;
            this.TokenEnd = end;
            this.IgnoreCase = ignoreCase;
        }

        public string TokenStart { get; private set; }
        public string TokenEnd { get; private set; }
        public bool IgnoreCase { get; private set; }
    }
}
