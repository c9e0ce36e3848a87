/*
 * Formats Int64 values by passing them straight to UnsafeStringBuilder.Append, with no quotes or
 * braces.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;




namespace PostSharp.Patterns.Formatters
{
    [SuppressMessage( "Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1402:FileMayOnlyContainASingleClass",
    Justification = "SAFETY: Namespace is part of a T4 template text. Changes will be lost." )]
    public sealed class Int64Formatter : Formatter<Int64>
    {
        /// <summary>
        /// The only instance, because the constructor is private; all callers share it.
        /// </summary>
        public static readonly Int64Formatter Instance = new Int64Formatter();

        private Int64Formatter()
        {
        }

        /// <summary>
        /// Int64 is a value type, so no null case is needed.
        /// </summary>
        public override void Write(UnsafeStringBuilder stringBuilder, Int64 value)
        {
            stringBuilder.Append( value );
        }
    }
}
