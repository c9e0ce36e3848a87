/*
 * Formats IFormattable values by letting each value write itself into the builder through its own
 * Format method. The value receives the role object held by FormatterRepository<TRole>.Role, and a
 * null reference is written as the four letters null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;


namespace PostSharp.Patterns.Formatters
{
    [SuppressMessage( "Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1403:FileMayOnlyContainASingleNamespace",
        Justification = "SAFETY: Namespace is part of a T4 template text. Changes will be lost." )]
    internal sealed class FormattableFormatter< 
        TValue, TRole> : Formatter <TValue> 
        where TValue: IFormattable
        where TRole: FormattingRole, new()
    {
        public override void Write(UnsafeStringBuilder stringBuilder, TValue value)
        {
            // When TValue is a value type, this test is always false.
            if (value == null)
            {
                stringBuilder.Append('n', 'u', 'l', 'l');
                return;
            }

            value.Format(stringBuilder, FormatterRepository<TRole>.Role);
        }
    }
}
