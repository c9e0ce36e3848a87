/*
 * Holds two string formatters. The default wraps text in double quotes and writes null as the bare
 * word null. The unquoted one writes the text as it is and writes nothing for null. WithOptions on
 * the quoting formatter switches to the unquoted one when the Unquoted flag is set.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;



namespace PostSharp.Patterns.Formatters
{
    [SuppressMessage( "Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1402:FileMayOnlyContainASingleClass",
    Justification = "SAFETY: Namespace is part of a T4 template text. Changes will be lost." )]
    public sealed class StringFormatter : Formatter<String>
    {
        public static readonly StringFormatter Instance = new StringFormatter();

        private StringFormatter()
        {
        }

        public override void Write(UnsafeStringBuilder stringBuilder, String value)
        {
            // Example: abc is written as "abc" with its quotes, while null gets no quotes, which
            // keeps it apart from the string "null".
            if (value == null)
            {
                stringBuilder.Append( 'n' );
                stringBuilder.Append( 'u' );
                stringBuilder.Append( 'l' );
                stringBuilder.Append( 'l' );
            }
            else
            {
                stringBuilder.Append( '\"' );
                stringBuilder.Append( value );
                stringBuilder.Append( '\"' );
            }
        }

        [ExplicitCrossPackageInternal]
        internal override IOptionAwareFormatter WithOptions(FormattingOptions options)
        {
            // Other flags are ignored; only Unquoted selects the other formatter.
            if ((options & FormattingOptions.Unquoted) != 0)
            {
                return NonQuotingStringFormatter.Instance;
            }
            else
            {
                return this;
            }
        }
    }

    internal sealed class NonQuotingStringFormatter : Formatter<String>
    {
        public static readonly NonQuotingStringFormatter Instance = new NonQuotingStringFormatter();

        private NonQuotingStringFormatter()
        {
        }

        /// <summary>
        /// Null and an empty string both write nothing.
        /// </summary>
        public override void Write(UnsafeStringBuilder stringBuilder, String value)
        {
            if (value != null)
            {
                stringBuilder.Append(value);
            }
        }
    }
}
