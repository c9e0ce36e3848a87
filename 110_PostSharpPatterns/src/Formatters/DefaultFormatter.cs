/*
 * Renders a value as text into a StringBuilder: null as null, otherwise its ToString result,
 * wrapped in braces when the runtime type is not primitive.
 */
using System;
using System.Text;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Formatters
{
    internal class DefaultFormatter<T> : Formatter<T>
    {
        public DefaultFormatter()
        {
        }

        public override void Write( StringBuilder stringBuilder, T value )
        {
            if (value == null)
            {
                stringBuilder.Append( 'n' );
                stringBuilder.Append( 'u' );
                stringBuilder.Append( 'l' );
                stringBuilder.Append( 'l' );
                return;
            }

            string s;
            try
            {
                s = value.ToString();
            }
            catch (Exception e)
            {
                // A throwing ToString never escapes from here; the exception's type name is
                // written instead, so formatting still completes.
                s = e.GetType().ToString();
            }

            // The check uses the runtime type rather than T, so a value passed as object is judged
            // by what it actually is.
            bool isNotPrimitive = !ReflectionApiWrapper.IsPrimitive( value.GetType() );

            if (isNotPrimitive)
            {
                stringBuilder.Append( '{' );
            }

            stringBuilder.Append( s );

            if (isNotPrimitive)
            {
                stringBuilder.Append( '}' );
            }
        }
    }
}
