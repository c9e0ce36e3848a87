namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// String tokenizer similar to <see cref="T:System.Text.RegularExpressions.Regex"/>,
    /// but with the following differences:
    /// - StringTokenizer is a value, so it can be used without allocation
    /// - tokenizer can be trimmed, particularly useful for path tokenization
    /// </summary>
    internal struct StringTokenizer
    {
        private string str;
        private int start;
        private int end;

        /// <summary>
        /// Original string.
        /// </summary>
        public string String { get { return str; } }

        /// <summary>
        /// Start pos.
        /// </summary>
        public int Start { get { return start; } }

        /// <summary>
        /// End pos (exclusive).
        /// </summary>
        public int End { get { return end; } }

        private StringTokenizer(string str, int start, int end)
        {
            this.str = str;
            this.start = start;
            this.end = end;
        }

        /// <summary>
        /// Used to tokenize a string.
        /// </summary>
        /// <param name="str">String to tokenize.</param>
        public StringTokenizer(string str)
        {
            this.str = str;
            start = 0;
            if (str != null)
                end = str.Length;
            else
                end = 0;
        }

        /// <summary>
        /// Gets next token.
        /// </summary>
        /// <param name="separators">Array of separator characters. Multiple separators are OR'ed.</param>
        /// <param name="trim">Trim leading and trailing white space characters.</param>
        public StringTokenizer GetNextToken(char[] separators, bool trim = true)
        {
            if (str == null)
                return new StringTokenizer();

            int nextSeparator = str.IndexOfAny(separators, start, end - start);
            if (nextSeparator < 0)
                nextSeparator = end;

            string resultString = str;
            int resultStart = start;
            int resultEnd = nextSeparator;

            if (trim)
            {
                while (resultStart < nextSeparator && char.IsWhiteSpace(str[resultStart]))
                    resultStart++;
                while (resultEnd > resultStart && char.IsWhiteSpace(str[resultEnd - 1]))
                    resultEnd--;
            }

            start = nextSeparator + 1;
            if (start >= end)
            {
                // the string has been processed
                str = null;
                start = 0;
                end = 0;
            }

            return new StringTokenizer(resultString, resultStart, resultEnd);
        }

        /// <summary>
        /// Gets a value indicating whether this instance of the class is empty (that is, the inner string is null).
        /// </summary>
        public bool IsEmpty { get { return str == null; } }

        /// <summary>
        /// Converts the value of this instance to its equivalent <see cref="T:System.String"/> representation.
        /// </summary>
        /// <returns>A string whose value is the same as this instance.</returns>
        public override string ToString()
        {
            if (str == null)
                return null;
            return str.Substring(start, end - start);
        }

    }
}
