using System;
using System.ComponentModel.Design;
using System.Text;
using System.Linq;

namespace PostSharp.VisualStudio.Utils
{
    static class NameUtils
    {
        static readonly char[] IllegalCharacters = new[] { '\r', '\n', ' ', '\t' };
        private static readonly char[] parseMemberNameTokens = { '<', '>', '.' };

        /// <summary>
        /// Given a fully qualified .NET name, split it into the namespace and type name portions.
        /// </summary>
        /// <param name="fullTypeName">The fully qualified .NET name to split.</param>
        /// <param name="ns">An out parameter where the namespace portion of the provided type will be stored.</param>
        /// <param name="typeName">An out parameter where the short type name (no namespace) of the provided type will
        /// be stored.</param>
        public static void SplitFullTypeName(string fullTypeName, out string ns, out string typeName)
        {
            int lastDot = fullTypeName.LastIndexOf('.');
            if (lastDot < 0)
            {
                ns = null;
                typeName = fullTypeName;
            }
            else
            {
                ns = fullTypeName.Substring(0, lastDot);
                typeName = fullTypeName.Substring(lastDot + 1);
            }
        }

        internal static string TrimAttributeName( string attributeName )
        {
            if ( attributeName.EndsWith( "Attribute" ) )
            {
                attributeName = attributeName.Substring( 0, attributeName.Length - "Attribute".Length );
            }
            return attributeName;
        }

        internal static string GetTrimmedAttributeName(string attributeName)
        {
            string ns;
            string typeName;

            SplitFullTypeName(attributeName, out ns, out typeName);

            // Remove the "Attribute" suffix if it is there.
            if (typeName.EndsWith("Attribute"))
            {
                typeName = typeName.Substring(0, typeName.Length - "Attribute".Length);
            }

            return typeName;
        }

        public static string GetShortTypeName(string typeName)
        {
            // Strip the namespace portion of the typename.
            string fullName;
            string shortName;
            NameUtils.SplitDottedName(typeName, out fullName, out shortName);
            // Strip generic suffix of the typename.
            int i = shortName.IndexOf('<');
            return (i < 0) ? shortName : shortName.Substring(0, i);
        }

        /// <summary>
        /// Given a dotted name, this finds the boundary between the left portion and rightmost name segment of the dotted
        /// name. Parsing takes into account that generic arguments can contain dots.
        /// </summary>
        /// <param name="fullName">The full dotted name.</param>
        /// <param name="left">The left portion of the dotted name.</param>
        /// <param name="right">The rightmost segment of the dotted name.</param>
        public static void SplitDottedName(string fullName, out string left, out string right)
        {
            //
            // There can be the following tricky cases:
            // 1) C#/C++ generics may have dots inside <> brackets (e.g. foo1.Bar<string, bar>.Baz)
            // 2) C#/C++ may have dotted user-defined operators (e.g. operator ns.Class.Plus)
            // 3) VB/C++ may have dotted conversion operators (e.g. operator ns.Class.Convert)
            // 4) C#/VB/C++ may have full dotted names for explicit interface implementations (e.g. ns.Itf.Method)
            //

            int tokenLoc = 0;
            int searchStart = 0;
            int lastTokenLoc = -1;
            int angleBracketLevel = 0;

            while ((tokenLoc = fullName.IndexOfAny(parseMemberNameTokens, searchStart)) > 0)
            {
                switch (fullName[tokenLoc])
                {
                    case '<':
                        // from start of < we have to ignore all other markers
                        angleBracketLevel++;
                        break;
                    case '>':
                        // pretty flat generics even with nested C++ types
                        angleBracketLevel--;
                        break;
                    case '.':
                        if (angleBracketLevel == 0)
                        {
                            lastTokenLoc = tokenLoc;
                        }
                        break;
                }

                tokenLoc++;
                searchStart = tokenLoc;

                // While parsing <T, U>.Baz and not waiting for a > closing,
                // we could end up with '.' at the end of the name.
                // In any case, we don't need to loop any longer than fullName.Length-1.
                if (searchStart == fullName.Length)
                {
                    break;
                }
            }

            if (lastTokenLoc > 0)
            {
                left = fullName.Substring(0, lastTokenLoc);
                right = fullName.Substring(lastTokenLoc + 1);
            }
            else
            {
                left = null;
                right = fullName;
            }
        }
    }
}
