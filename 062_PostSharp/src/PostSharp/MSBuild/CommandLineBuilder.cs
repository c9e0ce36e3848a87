/*
 * Collects command-line arguments in order and renders them either as an array or as one joined
 * string. Arguments are stored verbatim and quoting happens only when the string is rendered, so
 * the same builder can give a quoted command line or a plain separator-joined list. An argument is
 * wrapped in double quotes when it contains a character outside a small set of letters, digits and
 * path punctuation.
 */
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
        /// Case-insensitive set of characters that need no quotes: a path such as C:\out\a.dll
        /// stays bare, while one containing a space is quoted.
        /// </summary>
        private static readonly Regex allowedUnquoted = new Regex( @"^[a-z\\/:0-9\._+\-=]*$", RegexOptions.IgnoreCase );

        public void Append( string argument )
        {
            this.arguments.Add( argument );
        }

        /// <summary>
        /// Formatting uses the invariant culture, so numbers in arguments do not change with the
        /// machine's locale.
        /// </summary>
        public void Append( string format, params object[] arguments )
        {
            this.Append( string.Format( CultureInfo.InvariantCulture, format, arguments ) );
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
            return this.ToString( " " );
        }

        public string ToString( string separator = " ", bool useQuotes = true )
        {
            var builder = new StringBuilder();

            foreach ( var arg in this.arguments )
            {
                if ( builder.Length > 0 )
                {
                    builder.Append( separator );
                }

                // When useQuotes is false, no argument is quoted, whatever it contains.
                bool quote = useQuotes && !allowedUnquoted.IsMatch( arg );

                if ( quote )
                {
                    builder.Append( '\"' );
                }

                builder.Append( arg );

                // Without the extra space, the backslash would sit right before the closing quote
                // and escape it under the usual Windows argument parsing, so "C:\dir\" is emitted
                // as "C:\dir\ ".
                if ( quote && arg.EndsWith( @"\", System.StringComparison.Ordinal ) )
                {
                    // This is a trailing backslash within a quoted string, which is always a 
                    // mistake.  
                    builder.Append( ' ' );
                }

                if ( quote )
                {
                    builder.Append( '\"' );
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
