/*
 * Writes a double with exactly two decimals, rounding the fraction to hundredths.
 */
using System;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    internal class ExecutionTimeFormatter : Formatter<double>
    {
        public override void Write(UnsafeStringBuilder sb, double value)
        {
            double integralPart = Math.Floor(value);
            int fractionalPart = (int) Math.Round((100 * (value - integralPart)));
            // Carries a fraction that rounds up into the integer part. For example, 2.996 gives 2
            // and 100, which become 3 and 0 and print as "3.00".
            if (fractionalPart == 100)
            {
                integralPart++;
                fractionalPart = 0;
            }
            // integer part
            Int64Formatter.Instance.Write(sb, (long) integralPart);
            // fractional part
            sb.Append('.');
            // Pads the fraction to two digits: 1.05 gives 5, written as "05".
            if (fractionalPart == 0)
            {
                sb.Append('0', '0');
            }
            else if (fractionalPart < 10)
            {
                // string conversion removes leading zeros
                sb.Append('0');
                Int32Formatter.Instance.Write(sb, fractionalPart);
            }
            else
            {
                Int32Formatter.Instance.Write(sb, fractionalPart);
            }
        }
    }
}
