/*
 * Collects command-line arguments in order. It can render them as one string, quoting any argument
 * that has characters outside a small safe set, or return them unquoted as an array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PostSharp.MSBuild
{
    internal sealed class CommandLineBuilder
    {
        private readonly List<string> arguments = new List<string>();
        /// <summary>
        /// The safe characters are letters, digits, backslash, slash, colon, dot, underscore, plus,
        /// hyphen and equals. An empty argument also matches, so it is emitted unquoted, which
        /// means as nothing.
        /// </summary>
        private static readonly Regex allowedUnquoted = new Regex(@"^[a-z\\/:0-9\._+\-=]*$", RegexOptions.IgnoreCase);

        public void Append(string argument)
        {
            this.arguments.Add(argument);
        }

        public void Append(string format, params object[] arguments)
        {
            // Uses the invariant culture so numbers format the same on every machine; for example,
            // 1.5 never becomes 1,5.
            this.Append(string.Format(CultureInfo.InvariantCulture, format, arguments));
        }

        public void Append(IEnumerable<string> arguments)
        {
            foreach (string argument in arguments)
            {
                this.Append(argument);
            }
        }

        public override string ToString()
        {
            return this.ToString(" ");
        }

        public string ToString(string separator = " ", bool useQuotes = true)
        {
            StringBuilder builder = new StringBuilder();
            foreach (string argument in this.arguments)
            {
                if (builder.Length > 0)
                {
                    builder.Append(separator);
                }

                bool quote = useQuotes && !allowedUnquoted.IsMatch(argument);

                if (quote)
                {
                    builder.Append('"');
                }

                builder.Append(argument);

                // Add a space after a trailing backslash.
                if (quote && argument.EndsWith(@"\", StringComparison.Ordinal))
                {
                    // Without the space, C:\out\ would render as "C:\out\" and, under the usual
                    // Windows parsing rules, the backslash would escape the closing quote.
                    builder.Append(' ');
                }

                if (quote)
                {
                    builder.Append('"');
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the arguments exactly as appended, with no quoting or separators.
        /// </summary>
        public string[] ToArray()
        {
            return this.arguments.ToArray();
        }
    }
}
