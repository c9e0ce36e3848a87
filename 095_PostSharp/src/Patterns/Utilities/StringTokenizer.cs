/*
 * Splits a string into tokens, one at a time, on a separator character that is ':' by default.
 */
namespace PostSharp.Patterns.Utilities
{
    using ExplicitCrossPackageInternal;
    using System;
    using System.Diagnostics.Contracts;

    [ExplicitCrossPackageInternal]
    struct StringTokenizer
    {
        private readonly string s;
        private int position;
        private readonly char separator;

        public StringTokenizer( string s, char separator = ':' )
        {
            this.s = s;
            this.position = 0;
            this.separator = separator;
        }

        /// <summary>
        /// For "a:b:c", calls return "a", "b", then "c". Once no separator remains, the rest is
        /// returned without moving position, so later calls keep returning "c".
        /// </summary>
        public string GetNext()
        {
            int start = this.position;
            int end = this.s.IndexOf(this.separator, start);
            if (end < 0)
            {
                return this.GetRest();
            }
            
            position = end + 1;
            return this.s.Substring(start, end - start);
        }


        public string GetRest()
        {
            return this.s.Substring(this.position);
        }
    }
}
