/*
 * String helpers that split dotted .NET type names and strip the "Attribute" suffix.
 * SplitFullTypeName splits at the last dot with no regard for generics, while SplitDottedName
 * skips dots inside angle brackets; GetTrimmedAttributeName and GetShortTypeName build on these to
 * return a bare type name.
 */
using System;

namespace PostSharp.VisualStudio.Utils
{
    internal static class NameUtils
    {
        private static readonly char[] IllegalCharacters = new[] { '\r', '\n', ' ', '\t' };
        private static readonly char[] parseMemberNameTokens = new[] { '<', '>', '.' };

        /// <summary>
        /// Split the namespace and type name.
        /// </summary>
        /// <param name="fullTypeName">Fully qualified name of the type.</param>
        /// <param name="ns">Variable that receives the namespace name.</param>
        /// <param name="typeName">Variable that receives the type name.</param>
        public static void SplitFullTypeName( string fullTypeName, out string ns, out string typeName )
        {
            // Splits at the last dot: "A.B.C" gives ns "A.B" and type name "C"; without a dot ns
            // is null and the whole string is the type name.
            int index = fullTypeName.LastIndexOf( '.' );
            if ( index < 0 )
            {
                ns = null;
                typeName = fullTypeName;
            }
            else
            {
                ns = fullTypeName.Substring( 0, index );
                typeName = fullTypeName.Substring( index + 1 );
            }
        }

        internal static string TrimAttributeName( string attributeName )
        {
            // The suffix is nine characters long, so "ObsoleteAttribute" becomes "Obsolete"; the
            // ordinal check is case-sensitive, and "Attribute" alone becomes an empty string.
            if ( attributeName.EndsWith( "Attribute" ) )
            {
                attributeName = attributeName.Substring( 0, attributeName.Length - 9 );
            }

            return attributeName;
        }

        internal static string GetTrimmedAttributeName( string attributeName )
        {
            string typeName;
            string ns;

            // The namespace is discarded; only the trimmed type name is returned.
            SplitFullTypeName( attributeName, out ns, out typeName );
            typeName = TrimAttributeName( typeName );

            return typeName;
        }

        public static string GetShortTypeName( string typeName )
        {
            string _, right;

            SplitDottedName( typeName, out _, out right );

            // Generic arguments are cut off, so "System.Collections.Generic.List<System.String>"
            // becomes "List<System.String>" after the split and then "List".
            int argumentIndex = right.IndexOf( '<' );
            if ( argumentIndex < 0 )
            {
                return right;
            }
            else
            {
                return right.Substring( 0, argumentIndex );
            }
        }

        public static void SplitDottedName( string fullName, out string left, out string right )
        {
            int tokenIndex;
            int searchStart = 0;
            int dotIndex = -1;
            int genericDepth = 0;

            // Tracks angle-bracket depth and records the last dot seen at depth 0; a token found
            // at index 0 ends the scan, and a split only happens at a dot after index 0.
            while ( ( tokenIndex = fullName.IndexOfAny( parseMemberNameTokens, searchStart ) ) > 0 )
            {
                switch ( fullName[tokenIndex] )
                {
                    case '<':
                        genericDepth++;
                        break;

                    case '>':
                        genericDepth--;
                        break;

                    case '.':
                        // Dots inside generic arguments are skipped: for "Ns.Outer<A.B>.Inner" the
                        // dot inside <A.B> is ignored, giving left "Ns.Outer<A.B>" and right
                        // "Inner".
                        if ( genericDepth == 0 )
                        {
                            dotIndex = tokenIndex;
                        }
                        break;
                }

                tokenIndex++;
                searchStart = tokenIndex;

                // Stops once the token just handled was the last character of the name.
                if ( searchStart == fullName.Length )
                    break;
            }

            if ( dotIndex > 0 )
            {
                left = fullName.Substring( 0, dotIndex );
                right = fullName.Substring( dotIndex + 1 );
            }
            else
            {
                left = null;
                right = fullName;
            }
        }
    }
}
