/*
 * String helpers that split a dotted type name into namespace and simple name, and strip a generic
 * arity suffix.
 */
using System.Reflection;

namespace PostSharp.Sdk.CodeModel.Helpers
{
    [Obfuscation( Exclude = true)]
    internal sealed class TypeNameHelper
    {
        public static string GetShortName( string name )
        {
            // Example: for System.Collections.Generic.List`1 the last dot is at index 26 and the
            // backtick at 31, which gives List. With no backtick, or one only before the last dot,
            // the name runs to the end.
            int nameStart = name.LastIndexOf( '.' ) + 1;
            int nameEnd = name.LastIndexOf( '`' );


            if ( nameStart < 0 )
                nameStart = 0;

            if ( nameEnd < nameStart )
                nameEnd = name.Length;

            return name.Substring( nameStart, nameEnd - nameStart );
        }

        public static void SplitNamespace( string fullName, out string ns, out string name )
        {
            int separator = fullName.LastIndexOf( '.' );
            // A dot at index 0 does not count as a namespace separator, so .Foo is kept whole as
            // the name.
            if ( separator > 0 )
            {
                // It's a namespace.
                ns = fullName.Substring( 0, separator );
                name = fullName.Substring( separator + 1 );
            }
            else
            {
                // It's in the global namespace.
                ns = null;
                name = fullName;
            }
        }
    }
}
