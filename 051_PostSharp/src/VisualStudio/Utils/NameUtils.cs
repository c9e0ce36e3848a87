/*
 * Splits names at the last dot outside angle brackets and reduces type names to their short form
 * without generic arguments.
 */
namespace PostSharp.VisualStudio.Utils
{
    static class NameUtils
    {

        static readonly char[] IllegalCharacters = new[] { '\r', '\n', ' ', '\t' };

        static readonly char[] parseMemberNameTokens = new[] { '<', '>', '.' };

        
        /// <summary>
        /// For "System.Collections.Generic.List&lt;System.Int32&gt;" the right part is
        /// "List&lt;System.Int32&gt;", and cutting it at '&lt;' gives "List".
        /// </summary>
        public static string GetShortTypeName(string typeName)
        {
            string left, right;

            SplitDottedName(typeName, out left, out right);

            int i = right.IndexOf('<');
            if (i<0)
                return right;
            else
                return right.Substring(0, i);
        }
        
        public static void SplitDottedName(string fullName, out string left, out string right)
        {
            int hyphenIndex, nextHyphenIndex = 0, lastDotIndex = -1, insideAngleBrackets = 0;

            // Tracks the angle-bracket depth, so dots inside generic arguments are never taken as
            // separators.
            while ((hyphenIndex = fullName.IndexOfAny(parseMemberNameTokens, nextHyphenIndex)) > 0)
            {
                switch (fullName[hyphenIndex])
                {
                    case '<': 
                        insideAngleBrackets++;
                        break;
                    case '>':
                        insideAngleBrackets--;
                        break;
                    case '.':
                        if (insideAngleBrackets == 0)
                            lastDotIndex = hyphenIndex;
                        break;
                    case '=':
                        break;
                }
                nextHyphenIndex = hyphenIndex + 1;
                if (nextHyphenIndex == fullName.Length) 
                    break;
            }

            // For "A.B<C.D>" the last top-level dot is at index 1, which gives "A" and "B<C.D>";
            // with no such dot, left is null and right is the whole name.
            if ( lastDotIndex > 0 )
            {
                left = fullName.Substring(0, lastDotIndex);
                right = fullName.Substring(lastDotIndex + 1);
            }
            else
            {
                left = null;
                right = fullName;
            }


        }


    }
}
