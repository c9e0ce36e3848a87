/*
 * Holds an opening string, a closing string and a flag saying whether comparisons should ignore
 * case, all assigned once through the constructor's private setters.
 */
#pragma warning disable 67
#pragma warning disable 169
#pragma warning disable 414
#pragma warning disable 649

using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    internal class TokenPair
    {
        public TokenPair(string start, string end, bool ignoreCase)
        {
            TokenStart = start;
            TokenEnd = end;
            // The flag is stored as given.
            IgnoreCase = ignoreCase;
        }

        public string TokenStart { get; private set; }

        public string TokenEnd { get; private set; }

        public bool IgnoreCase { get; private set; }
    }
}
