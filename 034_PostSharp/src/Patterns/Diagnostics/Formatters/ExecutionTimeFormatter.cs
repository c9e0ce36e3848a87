/*
 * Writes a duration as its integer part followed by exactly two decimal digits.
 */
using PostSharp.Patterns.Formatters;
using System;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    internal class ExecutionTimeFormatter : Formatter<double>
    {
        public override void Write( UnsafeStringBuilder sb, double value )
        {
            // Floor separates the integer part. For example, 3.456 gives 3, and round(45.6) = 46,
            // so it is written as "3.46".
            var integer = Math.Floor( value );

            Int64Formatter.Instance.Write( sb, (long) integer );
            sb.Append( '.' );

            var decimals = (int) Math.Round( 100 * (value - integer) );

            if ( decimals == 0 )
            {
                sb.Append( '0', '0' );
            }
            else
            {
                // Single-digit hundredths get a leading zero, so 2.07 prints as "2.07" rather than
                // "2.7".
                if ( decimals <= 9 )
                {
                    sb.Append( '0' );
                    Int32Formatter.Instance.Write( sb, decimals );
                }
                else
                {
                    Int32Formatter.Instance.Write( sb, decimals );
                }
            }
        }
    }
}
