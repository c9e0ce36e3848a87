/*
 * Formats Int32 values by passing them straight to UnsafeStringBuilder.Append, with no quotes or
 * braces.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;




namespace PostSharp.Patterns.Formatters
{
    [SuppressMessage( "Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1402:FileMayOnlyContainASingleClass",
    Justification = "SAFETY: Namespace is part of a T4 template text. Changes will be lost." )]
    public sealed class Int32Formatter : Formatter<Int32>
    {
        /// <summary>
        /// The only instance, because the constructor is private; all callers share it.
        /// </summary>
        public static readonly Int32Formatter Instance = new Int32Formatter();

        private Int32Formatter()
        {
        }

        /// <summary>
        /// Int32 is a value type, so no null case is needed.
        /// </summary>
        public override void Write(UnsafeStringBuilder stringBuilder, Int32 value)
        {
            stringBuilder.Append( value );
        }
    }
}
