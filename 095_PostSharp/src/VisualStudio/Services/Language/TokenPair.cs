/*
 * Stores a fixed start and end token string with a case-insensitivity flag, set once in the
 * protected constructor, so only derived classes create instances.
 */
#pragma warning disable 414, 3021
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    internal class TokenPair
    {
        public string TokenStart { get; private set; }
        public string TokenEnd { get; private set; }
        public bool IgnoreCase { get; private set; }

        protected TokenPair( string start, string end, bool ignoreCase )
        {
            this.TokenStart = start;
            this.TokenEnd = end;
            this.IgnoreCase = ignoreCase;
        }
    }
}
