/*
 * Formats Int16 values by passing them straight to UnsafeStringBuilder.Append, with no quotes or
 * braces.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;




namespace PostSharp.Patterns.Formatters
{
    [SuppressMessage( "Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1402:FileMayOnlyContainASingleClass",
    Justification = "SAFETY: Namespace is part of a T4 template text. Changes will be lost." )]
    public sealed class Int16Formatter : Formatter<Int16>
    {
        /// <summary>
        /// The only instance, because the constructor is private; all callers share it.
        /// </summary>
        public static readonly Int16Formatter Instance = new Int16Formatter();

        private Int16Formatter()
        {
        }

        /// <summary>
        /// Int16 is a value type, so no null case is needed.
        /// </summary>
        public override void Write(UnsafeStringBuilder stringBuilder, Int16 value)
        {
            stringBuilder.Append( value );
        }
    }
}
