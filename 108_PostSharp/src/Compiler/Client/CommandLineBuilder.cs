using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace PostSharp.Compiler.Client
{
    internal sealed class CommandLineBuilder
    {
        private static readonly Regex allowedUnquoted = new Regex("^[a-z\\\\/:0-9\\._+\\-=]*$", RegexOptions.IgnoreCase);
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
            foreach (var argument in arguments)
                this.Append(argument);
        }

        public override string ToString()
        {
            StringBuilder buf = new StringBuilder();
            foreach (string rsp in this.arguments)
            {
                if (buf.Length > 0)
                {
                    buf.Append(' ');
                }

                bool mustQuote = !allowedUnquoted.IsMatch(rsp);

                if (mustQuote)
                {
                    buf.Append('"');
                }
                buf.Append(rsp);
                if (mustQuote && rsp.EndsWith("\\"))
                {
                    // Backslashes cause problems at the end of commandline args.
                    // They are treated as escape characters for a following double quote as a literal value.
                    // This means that a path with quotes will looks something like "C:\path\".
                    // Appending a space keeps the trailing backslash from escaping the closing quote.
                    buf.Append(' ');
                }
                if (mustQuote)
                {
                    buf.Append('"');
                }
            }

            return buf.ToString();
        }

        public string[] ToArray()
        {
            return this.arguments.ToArray();
        }
    }
}
