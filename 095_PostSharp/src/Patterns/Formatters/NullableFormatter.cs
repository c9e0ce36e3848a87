/*
 * Formats nullable value types. An empty value becomes the text null, and a present one is handed
 * to the formatter that FormatterRepository holds for the underlying type under the same role.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;


namespace PostSharp.Patterns.Formatters
{
    [SuppressMessage( "Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1403:FileMayOnlyContainASingleNamespace",
        Justification = "SAFETY: Namespace is part of a T4 template text. Changes will be lost." )]
    internal sealed class NullableFormatter< 
        TKind, T> : Formatter <Nullable<T>> 
        where TKind: FormattingRole, new()
        where T: struct
    {
        public override void Write(UnsafeStringBuilder stringBuilder, Nullable<T> value)
        {
            // Comparing a Nullable with null is true exactly when HasValue is false, so Value
            // below is only read when a value is present.
            if (value == null)
            {
                stringBuilder.Append('n');
                stringBuilder.Append('u');
                stringBuilder.Append('l');
                stringBuilder.Append('l');
                return;
            }

            // Example: an int? holding 5 is written by whatever formatter
            // FormatterRepository<TKind> returns for int.
            FormatterRepository<TKind>.Get<T>().Write(stringBuilder, value.Value);
        }
    }
}
