/*
 * Base class for typed formatters, plus an adapter that lets a formatter for one type serve
 * another. Formatter<T> routes the untyped Write and the interface WithOptions to its typed,
 * overridable members. By default it reports Normal attributes and ignores options.
 * FormatterConverter forwards writes to a wrapped formatter through a cast and adds the Converter
 * flag to that formatter's attributes.
 */
using System;
using System.Diagnostics.CodeAnalysis;



namespace PostSharp.Patterns.Formatters
{
    [SuppressMessage( "Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1402:FileMayOnlyContainASingleClass",
        Justification = "SAFETY: Namespace is part of a T4 template text. Changes will be lost." )]

    public abstract class Formatter<T> : IFormatter<T>, IOptionAwareFormatter
    {
        public abstract void Write( UnsafeStringBuilder stringBuilder, T value );

        /// <summary>
        /// The cast throws InvalidCastException for a value of another type, and
        /// NullReferenceException for null when T is a value type.
        /// </summary>
        public void Write(UnsafeStringBuilder stringBuilder, object value)
        {
            this.Write(stringBuilder, (T)value);
        }

        [ExplicitCrossPackageInternal]
        internal virtual IOptionAwareFormatter WithOptions(FormattingOptions options)
        {
            return this;
        }

        IOptionAwareFormatter IOptionAwareFormatter.WithOptions(FormattingOptions options)
        {
            return this.WithOptions(options);
        }

        public virtual FormatterAttributes Attributes
        {
            get { return FormatterAttributes.Normal; }
        }
    }

    internal sealed class FormatterConverter<TargetType, SourceType> : Formatter<TargetType>
    {
        private readonly IFormatter<SourceType> wrapped;

        public FormatterConverter(IFormatter<SourceType> wrapped)
        {
            this.wrapped = wrapped;
        }

        public override void Write(UnsafeStringBuilder stringBuilder, TargetType value)
        {
            this.wrapped.Write(stringBuilder, (SourceType)(object)value);
        }

        public override FormatterAttributes Attributes
        {
            get { return this.wrapped.Attributes | FormatterAttributes.Converter; }
        }
    }
}
