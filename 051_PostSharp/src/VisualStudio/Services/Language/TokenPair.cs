namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Contains two matching tokens.
    /// </summary>
    /// <threadsafety static="true" instance="true"/>
    internal class TokenPair
    {
        /// <summary>
        /// Creates a new TokenPair instance.
        /// </summary>
        public TokenPair(string start, string end, bool ignoreCase)
        {
            TokenStart = start;
            TokenEnd = end;
            IgnoreCase = ignoreCase;
        }

        /// <summary>
        /// Gets the start token.
        /// </summary>
        public string TokenStart
        {
            get; private set;
        }

        /// <summary>
        /// Gets the end token.
        /// </summary>
        public string TokenEnd
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether matching of tokens should be case insensitive.
        /// </summary>
        public bool IgnoreCase
        {
            get;
            private set;
        }
    }
}
