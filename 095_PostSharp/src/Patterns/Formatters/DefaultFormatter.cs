/*
 * Fallback formatter for a role and value type. It looks up the formatter registered for the
 * value's runtime type and uses it, unless that formatter is itself flagged Default. In that case
 * it writes ToString text, wrapped in braces for non-primitive types. One instance carries default
 * options and another carries Unquoted; WithOptions picks between them, and the chosen options are
 * passed on to the looked-up formatter.
 */
using System;
using PostSharp.Reflection;


namespace PostSharp.Patterns.Formatters
{
    /// <summary>
    /// Default formatter for a given role and a given .NET type.
    /// </summary>
    /// <typeparam name="TRole">Formatting role.</typeparam>
    /// <typeparam name="TValue">Value to be formatted.</typeparam>
    /// <seealso cref="FormatterRepository{TRole}"/>
    public sealed class DefaultFormatter<TRole, TValue> : Formatter<TValue>
        where TRole : FormattingRole, new()
    {
        private readonly FormattingOptions options;

        /// <summary>
        /// Shared instance with FormattingOptions.Default.
        /// </summary>
        public static DefaultFormatter<TRole, TValue> Instance { get; } = new DefaultFormatter<TRole, TValue>();

        /// <summary>
        /// Initializes a new <see cref="DefaultFormatter{TRole, TValue}"/> instance.
        /// </summary>
        public DefaultFormatter() : this(FormattingOptions.Default)
        {
        }

        private DefaultFormatter(FormattingOptions options)
        {
            this.options = options;
        }

        public override FormatterAttributes Attributes => FormatterAttributes.Default;

        private static readonly DefaultFormatter<TRole, TValue> unquotedFormatter =
            new DefaultFormatter<TRole, TValue>( FormattingOptions.Unquoted );

        [ExplicitCrossPackageInternal]
        internal override IOptionAwareFormatter WithOptions(FormattingOptions options)
        {
            // Any options carrying the Unquoted flag map to the shared unquoted instance; every
            // other combination keeps this instance, whatever its own options are.
            if ((options & FormattingOptions.Unquoted) != 0)
            {
                return unquotedFormatter;
            }
            else
            {
                return this;
            }
        }

        /// <summary>
        /// Writes a value to a <see cref="UnsafeStringBuilder"/>.
        /// </summary>
        /// <param name="stringBuilder"><see cref="UnsafeStringBuilder"/> into which the value should be written.</param>
        /// <param name="value">Value to be formatted.</param>
        public override void Write(UnsafeStringBuilder stringBuilder, TValue value)
        {
            if (value == null)
            {
                stringBuilder.Append('n', 'u', 'l', 'l');
                return;
            }

            // The lookup uses the runtime type, so a TValue of object holding a string reaches the
            // string formatter. The stored options follow the call, which keeps strings unquoted
            // under the unquoted instance.
            IFormatter formatter = FormatterRepository<TRole>.Get(value.GetType()).WithOptions(this.options);

            // Formatters flagged Default, this class among them, are not called; the value is
            // written from its ToString text instead.
            if ((formatter.Attributes & FormatterAttributes.Default) == 0)
            {
                formatter.Write(stringBuilder, value);
            }
            else
            {
                string toString;

                try
                {
                    toString = value.ToString();
                }
                catch (Exception e)
                {
                    // When ToString throws, the exception's type name is written in place of the
                    // text, so the write does not fail.
                    toString = e.GetType().ToString();
                }

                // Example: a value whose type ReflectionApiWrapper.IsPrimitive rejects, with
                // ToString returning (1,2), is written as {(1,2)}; a primitive value gets no
                // braces.
                bool isOpaque = !ReflectionApiWrapper.IsPrimitive(value.GetType());

                if (isOpaque)
                {
                    stringBuilder.Append('{');
                }

                // ToString can return null; it is then written as null, still inside braces for
                // non-primitive types.
                if (toString == null)
                {
                    stringBuilder.Append('n', 'u', 'l', 'l');
                }
                else
                {
                    stringBuilder.Append(toString);
                }

                if (isOpaque)
                {
                    stringBuilder.Append('}');
                }
            }
        }
    }
}
