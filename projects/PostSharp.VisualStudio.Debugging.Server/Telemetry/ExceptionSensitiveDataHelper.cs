/*
 * Replaces each case-insensitive occurrence of the current user name with <user> and of the
 * machine name with <machine>; null or empty text, or an empty name, leaves the text unchanged.
 */
using System;

namespace Metalama.Backstage.Telemetry
{
    /// <summary>
    /// Takes out of the texts of an exception report what names the user or the machine (their names, also inside paths).
    /// </summary>
    public sealed class ExceptionSensitiveDataHelper
    {
        public static ExceptionSensitiveDataHelper Instance { get; } = new ExceptionSensitiveDataHelper();

        private ExceptionSensitiveDataHelper()
        {
        }

        public string RemoveSensitiveData( string text )
        {
            if ( string.IsNullOrEmpty( text ) )
            {
                return text;
            }

            text = Replace( text, Environment.UserName, "<user>" );
            text = Replace( text, Environment.MachineName, "<machine>" );

            return text;
        }

        private static string Replace( string text, string value, string replacement )
        {
            if ( string.IsNullOrEmpty( value ) )
            {
                return text;
            }

            // The next search starts after the inserted replacement, so a name found inside its
            // own replacement can't loop; with user "ann", "C:\Users\ANN\x" becomes
            // "C:\Users\<user>\x".
            for ( var index = text.IndexOf( value, StringComparison.OrdinalIgnoreCase ); index >= 0;
                  index = text.IndexOf( value, index + replacement.Length, StringComparison.OrdinalIgnoreCase ) )
            {
                text = text.Substring( 0, index ) + replacement + text.Substring( index + value.Length );
            }

            return text;
        }
    }
}
