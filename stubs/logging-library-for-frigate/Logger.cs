// Stands in for the logging library's Logger (PostSharp.Patterns.Diagnostics) until the logging library builds; the
// log-file project then references it and drops this folder. Members: those the log-file code calls. Messages go to
// System.Diagnostics.Trace.
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace PostSharp.Patterns.Diagnostics
{
    internal sealed class Logger
    {
        private readonly string role;
        private readonly Type type;

        private Logger( string role, Type type )
        {
            this.role = role;
            this.type = type;
        }

        public static Logger GetLogger( string role, Type type ) => new Logger( role, type );

        /// <summary>
        /// Writes a message whose placeholder (a name between braces) stands for <paramref name="arg"/>.
        /// </summary>
        public void Write( LogLevel level, string text, object arg )
        {
            var message = Regex.Replace( text, @"\{[^}]*\}", _ => Convert.ToString( arg ) );
            Trace.WriteLine( $"{level} {this.role} {this.type.FullName}: {message}" );
        }
    }
}
