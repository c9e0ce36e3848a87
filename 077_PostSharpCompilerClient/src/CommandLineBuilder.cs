using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace PostSharp.Compiler.Client
{
    internal sealed class CommandLineBuilder
    {
        // Arguments with spaces or other special characters in their value need to be quoted.
        private static readonly Regex allowedUnquoted = new Regex(@"^[a-z\\\/:0-9\._+\-=]*$", RegexOptions.IgnoreCase);

        private readonly List<string> arguments = new List<string>();

        public void Append(string argument)
        {
            this.arguments.Add(argument);
        }

        public void Append(string format, params object[] arguments)
        {
            this.Append(string.Format(format, arguments));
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
            var sb = new StringBuilder();

            foreach (var argument in this.arguments)
            {
                if (sb.Length > 0)
                {
                    sb.Append(separator);
                }

                bool needsQuoting = useQuotes && !allowedUnquoted.IsMatch(argument);

                if (needsQuoting)
                {
                    sb.Append('"'); // begin quote
                }

                sb.Append(argument);

                if (needsQuoting && argument.EndsWith("\\"))
                {
                    sb.Append(" "); //this space is not actually a part of the filename; it just serves as a seperator
                                    //quote char comes next so that quote escaping of preceding \ chars will occur
                }

                if (needsQuoting)
                {
                    sb.Append('"'); // end quote
                }
            }

            return sb.ToString();
        }

        public string[] ToArray()
        {
            return this.arguments.ToArray();
        }
    }
}
