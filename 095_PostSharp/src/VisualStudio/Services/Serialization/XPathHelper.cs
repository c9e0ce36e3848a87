/*
 * Turns any string into an XPath string-literal expression: it uses double quotes, or single
 * quotes, or a concat() call when the value holds both kinds of quote.
 */
using System;
using System.Linq;
using System.Text;

namespace PostSharp.VisualStudio.Services.Serialization
{
    internal static class XPathHelper
    {
        public static string EscapeLiteral(string value)
        {
            // If the string doesn't contain a quote, we're good
            if (!value.Contains("\""))
                return String.Format("\"{0}\"", value);
            if (!value.Contains("'"))
                return String.Format("'{0}'", value);

            // Build a concat function call that alternates
            // literals with concats of double quotes

            StringBuilder builder = new StringBuilder();
            builder.Append("concat(");

            // Splitting on the double quote and putting the literal '"' between the pieces
            // rebuilds the value; for example a"b'c gives parts "a" and "b'c", and the result is
            // concat("a", '"', "b'c").
            string[] parts = value.Split(new char[] { '"' });
            for (int i = 0; i < parts.Length; i++)
            {
                bool needConcat = i > 0;
                // Empty parts come from leading, trailing or adjacent quotes; they are skipped so
                // only the '"' literal is written, with no empty "" argument.
                if (parts[i] != "")
                {
                    if (i > 0)
                    {
                        builder.Append(", ");
                    }
                    builder.Append("\"");
                    builder.Append(parts[i]);
                    builder.Append("\"");
                    needConcat = true;
                }
                if (i < parts.Length - 1)
                {
                    if (needConcat)
                    {
                        builder.Append(", ");
                    }
                    builder.Append("'\"'");
                }
            }
            builder.Append(")");
            return builder.ToString();
        }
    }
}
