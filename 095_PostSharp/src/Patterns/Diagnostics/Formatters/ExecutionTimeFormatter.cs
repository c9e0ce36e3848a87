/*
 * Writes a number as its whole part, a dot and two rounded decimal digits, so 3.456 becomes 3.46.
 */
using System;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    internal class ExecutionTimeFormatter : Formatter<double>
    {
        public override void Write(UnsafeStringBuilder sb, double value)
        {
            var intPart = Math.Floor(value);
            var fracPart = (int)Math.Round(100.0 * (value - intPart));

            // Rounding can reach 100, as with 2.996 giving 100, so carry into the whole part to
            // print 3.00 rather than 2.100.
            if (fracPart >= 100)
            {
                intPart++;
                fracPart = 0;
            }

            Int64Formatter.Instance.Write(sb, (long)intPart);
            sb.Append('.');

            if (fracPart == 0)
            {
                sb.Append('0', '0');
            }
            else if (fracPart <= 9)
            {
                // Pad one-digit fractions so 5 prints as 05.
                sb.Append('0');
                Int32Formatter.Instance.Write(sb, fracPart);
            }
            else
            {
                Int32Formatter.Instance.Write(sb, fracPart);
            }
        }
    }
}
