/*
 * Collects command-line arguments and joins them into one string, quoting each argument that
 * contains characters outside a small safe set. ToArray returns the raw arguments with no quoting.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// Command-line builder with escaping of special characters.
    /// </summary>
    internal sealed class CommandLineBuilder
    {
        private readonly List<string> arguments = new List<string>();

        /// <summary>
        /// Matches letters (case-insensitive), digits, backslash, slash, colon, dot, underscore,
        /// plus, hyphen and equals. Because of the star, an empty argument also matches and is
        /// emitted unquoted as nothing.
        /// </summary>
        private static readonly Regex allowedUnquoted =
            new Regex( @"^[a-z\\/:0-9\._+\-=]*$", RegexOptions.IgnoreCase );

        public void Append( string argument )
        {
            this.arguments.Add( argument );
        }

        /// <summary>
        /// The format is applied before storing, so the stored argument is the formatted string.
        /// </summary>
        public void Append( string format, params object[] arguments )
        {
            this.Append( string.Format( format, arguments ) );
        }

        public void Append( IEnumerable<string> arguments )
        {
            foreach ( var argument in arguments )
            {
                this.Append( argument );
            }
        }

        public override string ToString()
        {
            var builder = new StringBuilder();

            foreach ( var argument in this.arguments )
            {
                // Separates arguments with a single space, with none before the first.
                if ( builder.Length > 0 )
                {
                    builder.Append( ' ' );
                }

                var shouldQuote = !allowedUnquoted.IsMatch( argument );

                if ( shouldQuote )
                {
                    builder.Append( '"' );
                }

                builder.Append( argument );

                // A trailing backslash would escape the closing quote, so a space goes before it:
                // C:\My Dir\ becomes "C:\My Dir\ ".
                if ( shouldQuote && argument.EndsWith( "\\" ) )
                {
                    // Protect closing quote.
                    builder.Append( ' ' );
                }

                if ( shouldQuote )
                {
                    builder.Append( '"' );
                }
            }

            return builder.ToString();
        }

        public string[] ToArray()
        {
            return this.arguments.ToArray();
        }
    }
}
