/*
 * Writes a double with exactly two decimal places, rounded to hundredths.
 */
using PostSharp.Patterns.Formatters;
using System;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    internal class ExecutionTimeFormatter : Formatter<double>
    {
        public override void Write( UnsafeStringBuilder sb, double value )
        {
            var integer = Math.Floor( value );
            var decimals = (int) Math.Round( 100 * (value - integer) );

            // Rounding can reach 100, which carries into the integer part: 2.996 gives 2 and 100,
            // which is written as 3.00.
            if ( decimals >= 100 )
            {
                integer += 1;
                decimals = 0;
            }

            Int64Formatter.Instance.Write( sb, (long) integer );
            sb.Append( '.' );

            if ( decimals == 0 )
            {
                sb.Append( '0', '0' );
            }
            else
            {
                // Single-digit hundredths get a leading zero, so 3.05 is written as 3.05 rather
                // than 3.5.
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
