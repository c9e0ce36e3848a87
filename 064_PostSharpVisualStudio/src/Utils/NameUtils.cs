/*
 * Splits dotted names at the last dot that lies outside generic angle brackets, and derives a
 * short type name with its generic part removed.
 */
using System;

namespace PostSharp.VisualStudio.Utils
{
    internal static class NameUtils
    {
        private static readonly char[] IllegalCharacters = new[] {'\r', '\n', ' ', '\t'};

        /// <summary>
        /// Example: "System.Collections.Generic.List&lt;System.String&gt;" splits into a right part
        /// of "List&lt;System.String&gt;", which is cut at '&lt;' to give "List". A name with no
        /// '&lt;' comes back as the split returns it.
        /// </summary>
        public static string GetShortTypeName( string typeName )
        {
            string rest;
            string shortName;

            SplitDottedName( typeName, out rest, out shortName );

            int genericIndex = shortName.IndexOf( '<' );

            if ( genericIndex < 0 )
            {
                return shortName;
            }
            else
            {
                return shortName.Substring( 0, genericIndex );
            }
        }

        private static readonly char[] parseMemberNameTokens = new[] {'<', '>', '.'};

        /// <summary>
        /// Scans only for '&lt;', '&gt;' and '.', keeping a bracket depth, so dots inside generic
        /// arguments are skipped. With the name above, depth is 1 at the dot inside
        /// &lt;System.String&gt;, so the last recorded dot is the one before "List". When no dot is
        /// recorded, left is null and right is the whole input.
        /// </summary>
        public static void SplitDottedName( string fullName, out string left, out string right )
        {
            int tokenIndex;
            int scanIndex = 0;
            int lastDotIndex = -1;
            int genericParameterDepth = 0;

            // The loop runs while a token is found past index 0. It also stops early once the scan
            // reaches the end of the string.
            while ((tokenIndex = fullName.IndexOfAny(parseMemberNameTokens, scanIndex)) > 0 )
            {
                char token = fullName[tokenIndex];
                switch ( token )
                {
                    case '<':
                        genericParameterDepth++;
                        break;
                    case '>':
                        genericParameterDepth--;
                        break;
                    case '.':
                        if ( genericParameterDepth == 0 )
                        {
                            lastDotIndex = tokenIndex;
                        }
                        break;
                    case '=':
                        break;
                }

                tokenIndex++;
                scanIndex = tokenIndex;

                if ( scanIndex == fullName.Length )
                {
                    break;
                }
            }

            if ( lastDotIndex > 0 )
            {
                left = fullName.Substring( 0, lastDotIndex );
                right = fullName.Substring( lastDotIndex + 1 );
            }
            else
            {
                left = null;
                right = fullName;
            }
        }
    }
}
