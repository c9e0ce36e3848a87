using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;



namespace PostSharp.Patterns.Formatters
{
    [ExplicitCrossPackageInternal]
    [SuppressMessage( "Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1403:FileMayOnlyContainASingleNamespace",
        Justification = "SAFETY: Namespace is part of a T4 template text. Changes will be lost." )]
    internal static class FormatterExtensions
    {
        public static IFormatter<T> WithOptions<T>(this IFormatter<T> formatter, FormattingOptions options)
        {
            IOptionAwareFormatter optionAwareFormatter = formatter as IOptionAwareFormatter;

            if (optionAwareFormatter != null)
            {
                // Formatter, StringFormatter and DefaultFormatter each return a formatter of their
                // own value type from WithOptions, so the cast holds for them.
                return (IFormatter<T>)optionAwareFormatter.WithOptions(options);
            }

            return formatter;
        }

        /// <summary>
        /// Untyped counterpart; no cast is needed because the variant is returned as an IFormatter.
        /// </summary>
        public static IFormatter WithOptions(this IFormatter formatter, FormattingOptions options)
        {
            IOptionAwareFormatter optionAwareFormatter = formatter as IOptionAwareFormatter;

            if (optionAwareFormatter != null)
            {
                return optionAwareFormatter.WithOptions(options);
            }

            return formatter;
        }
    }
}
