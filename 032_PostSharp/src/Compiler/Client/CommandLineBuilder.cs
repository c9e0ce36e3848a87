/*
 * Collects arguments and joins them into one space-separated command line. Any argument containing
 * characters outside a fixed set is wrapped in double quotes.
 */
#region Usings

using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

#endregion

namespace PostSharp.Compiler.Client
{
    internal sealed class CommandLineBuilder
    {
        /// <summary>
        /// Allows letters, digits, backslash, slash, colon, dot, underscore, plus, minus and
        /// equals. An empty argument matches and is emitted unquoted.
        /// </summary>
        private static readonly Regex allowedUnquoted = new Regex( @"^[a-z\\/:0-9\._+\-=]*$", RegexOptions.IgnoreCase );

        private readonly List<string> arguments = new List<string>();

        public void Append( string argument )
        {
            this.arguments.Add( argument );
        }

        public void Append( string format, params object[] arguments )
        {
            this.Append( string.Format( format, arguments ) );
        }

        public void Append( IEnumerable<string> arguments )
        {
            foreach (string argument in arguments)
            {
                Append( argument );
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            foreach (string argument in this.arguments)
            {
                if ( sb.Length > 0 )
                    sb.Append( ' ' );

                bool isQuoted = !allowedUnquoted.IsMatch( argument );

                if ( isQuoted )
                    sb.Append( '"' );

                sb.Append( argument );

                // A trailing backslash right before the closing quote would escape it, so a space
                // is inserted: C:\dir\ becomes "C:\dir\ ".
                if ( isQuoted && argument.EndsWith( "\\" ) )
                    sb.Append( ' ' );

                if ( isQuoted )
                    sb.Append( '"' );
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the raw arguments, without any quoting.
        /// </summary>
        public string[] ToArray()
        {
            return this.arguments.ToArray();
        }
    }
}
