// The formatter of methods that 113's FrigateLogRecordBuilder writes the signatures of stack frames with; no part
// holds it.
using System.Reflection;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    /// <summary>
    /// Writes a method as its declaring type, name and parameter types, e.g. <c>MyApp.Order.Add(int, string)</c>.
    /// </summary>
    internal sealed class MethodFormatter : Formatter<MethodBase>
    {
        public static readonly MethodFormatter Instance = new MethodFormatter();

        private MethodFormatter()
        {
        }

        public override void Write( UnsafeStringBuilder stringBuilder, MethodBase value )
        {
            if ( value == null )
            {
                stringBuilder.Append( 'n', 'u', 'l', 'l' );
                return;
            }

            if ( value.DeclaringType != null )
            {
                stringBuilder.Append( value.DeclaringType.FullName );
                stringBuilder.Append( '.' );
            }

            stringBuilder.Append( value.Name );
            stringBuilder.Append( '(' );

            var parameters = value.GetParameters();

            for ( var i = 0; i < parameters.Length; i++ )
            {
                if ( i > 0 )
                {
                    stringBuilder.Append( ',', ' ' );
                }

                stringBuilder.Append( parameters[i].ParameterType.Name );
            }

            stringBuilder.Append( ')' );
        }
    }
}
