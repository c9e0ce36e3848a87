/*
 * Writes a value into a StringBuilder as text. Null becomes null, strings go in double quotes and
 * chars in single quotes. Other values use ToString, in curly braces unless T is primitive. The
 * constructor is private, so each T shares one Instance.
 */
using System;
using System.Text;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Formatters;

internal sealed class ToStringFormatter<T> : Formatter<T>
{
    private ToStringFormatter() { }

    public static readonly ToStringFormatter<T> Instance = new ToStringFormatter<T>();

    public override void Write( StringBuilder stringBuilder, T value )
    {
        if ( value == null )
        {
            stringBuilder.Append( 'n' );
            stringBuilder.Append( 'u' );
            stringBuilder.Append( 'l' );
            stringBuilder.Append( 'l' );
            return;
        }

        if ( value is string s )
        {
            stringBuilder.Append( '"' );
            stringBuilder.Append( s );
            stringBuilder.Append( '"' );
        }
        else if ( value is char c )
        {
            stringBuilder.Append( '\'' );
            stringBuilder.Append( c );
            stringBuilder.Append( '\'' );
        }
        else
        {
            try
            {
                // ToString runs before any brace is appended, so if it throws, no stray '{' is
                // left behind.
                var stringValue = value.ToString();

                // This checks the static type T, not the runtime type, so an int formatted as
                // object comes out as {5}.
                var wrapInCurlyBraces = !ReflectionApiWrapper.IsPrimitive( typeof(T) );

                if ( wrapInCurlyBraces )
                    stringBuilder.Append( '{' );

                stringBuilder.Append( stringValue );

                if ( wrapInCurlyBraces )
                    stringBuilder.Append( '}' );
            }
            catch ( Exception ex )
            {
                // The exception's type name is written in place of the value, so a failing
                // ToString does not escape Write.
                stringBuilder.Append( ex.GetType().ToString() );
            }
        }
    }
}
