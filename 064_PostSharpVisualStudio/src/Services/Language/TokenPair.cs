namespace PostSharp.VisualStudio.Services.Language
{
    internal class TokenPair
    {
        public TokenPair(string start, string end, bool ignoreCase)
        {
            this.TokenStart = start;
            this.TokenEnd = end;
            this.IgnoreCase = ignoreCase;
        }

        /// <summary>
        /// Gets the beginning of the token.
        /// </summary>
        public string TokenStart { get; private set; }

        /// <summary>
        /// Gets the end of the token.
        /// </summary>
        public string TokenEnd { get; private set; }

        /// <summary>
        /// Determines whether case is ignored when matching the token.
        /// </summary>
        public bool IgnoreCase { get; private set; }
    }
}
