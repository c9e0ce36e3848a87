/*
 * Formats UInt64 values by passing them straight to UnsafeStringBuilder.Append, with no quotes or
 * braces.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;




namespace PostSharp.Patterns.Formatters
{
    [SuppressMessage( "Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1402:FileMayOnlyContainASingleClass",
    Justification = "SAFETY: Namespace is part of a T4 template text. Changes will be lost." )]
    public sealed class UInt64Formatter : Formatter<UInt64>
    {
        const uint uintMaxValueDecimal = 1000000000;

        /// <summary>
        /// The only instance, because the constructor is private; all callers share it.
        /// </summary>
        public static readonly UInt64Formatter Instance = new UInt64Formatter();

        private UInt64Formatter()
        {
        }

        /// <summary>
        /// UInt64 is a value type, so no null case is needed; the whole value goes to Append in a
        /// single call.
        /// </summary>
        public override void Write(UnsafeStringBuilder stringBuilder, UInt64 value)
        {
            stringBuilder.Append( value );
        }
    }
}
