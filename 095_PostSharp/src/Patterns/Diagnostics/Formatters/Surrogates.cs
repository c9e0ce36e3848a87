using System;
using System.Collections.Generic;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// Formattable surrogate holding the string representation of a value that cannot be formatted directly.
    /// </summary>
    public struct RefStructSurrogate : PostSharp.Patterns.Formatters.IFormattable
    {
        private readonly string toStringValue;

        /// <summary>
        /// Initializes a new <see cref="RefStructSurrogate"/>.
        /// </summary>
        /// <param name="toStringValue">String representation of the value.</param>
        public RefStructSurrogate(string toStringValue)
        {
            this.toStringValue = toStringValue;
        }

        /// <summary>
        /// Writes the string representation, enclosed in braces, to a specified <see cref="UnsafeStringBuilder"/>.
        /// </summary>
        /// <param name="stringBuilder">Target string builder.</param>
        /// <param name="role">Formatting role.</param>
        public void Format(UnsafeStringBuilder stringBuilder, FormattingRole role)
        {
            if (this.toStringValue == null)
            {
                stringBuilder.Append('n', 'u', 'l', 'l');
                return;
            }

            stringBuilder.Append('{');
            stringBuilder.Append(this.toStringValue);
            stringBuilder.Append('}');
        }

        /// <inheritdoc />
        public override string ToString() => this.toStringValue;
    }

    /// <summary>
    /// Formatting role indicating that the role is to write a log activity.
    /// </summary>
    public sealed class LoggingFormattingRole : FormattingRole
    {
        public LoggingFormattingRole() { }

        /// <summary>
        /// Name of the formatting role.
        /// It is equal to <c>Logging</c>.
        /// </summary>
        public override string Name => "Logging";
        public override string LoggingRole => "Meta";
    }
    /// <summary>
    /// Formatter for collections, which formats the items using the formatters of the <typeparamref name="TKind"/> role.
    /// </summary>
    public class CollectionFormatter<TKind, T> : Formatter<IEnumerable<T>>
        where TKind : FormattingRole, new()
    {
        public override void Write(UnsafeStringBuilder stringBuilder, IEnumerable<T> value)
        {
            if ( value == null )
            {
                stringBuilder.Append('n');
                stringBuilder.Append('u');
                stringBuilder.Append('l');
                stringBuilder.Append('l');
                return;
            }

            IFormatter<T> formatter = FormatterRepository<TKind>.Get<T>();
            bool first = true;
            bool goOn = true;
            int skipped = 1;

            try
            {
                foreach (var o in value)
                {
                    if (goOn)
                    {
                        if (first)
                        {
                            stringBuilder.Append('[');
                            stringBuilder.Append(' ');
                        }
                        else
                        {
                            stringBuilder.Append(',');
                            stringBuilder.Append(' ');
                        }

                        first = false;
                        formatter.Write(stringBuilder, o);

                        if (skipped == 5)
                        {
                            goOn = false;
                            skipped = 0;
                            continue;
                        }
                    }

                    skipped++;
                }


            }
            catch (Exception ex)
            {
                if (first)
                {
                    stringBuilder.Append('[');
                    stringBuilder.Append(' ');
                }
                else if (!goOn && skipped > 0)
                {
                    stringBuilder.Append(", ..., ");
                }
                else
                {
                    stringBuilder.Append(',');
                    stringBuilder.Append(' ');
                }

                stringBuilder.Append(ex.GetType().ToString());
                stringBuilder.Append(' ');
                stringBuilder.Append(']');
                return;
            }

            if (first)
            {
                stringBuilder.Append('[');
                stringBuilder.Append(']');
            }
            else
            {               
                if (!goOn && skipped > 0)
                {
                    stringBuilder.Append(", and ");
                    FormatterRepository<TKind>.Get<int>().Write(stringBuilder, skipped);
                    stringBuilder.Append(" more ]");
                }
                else
                {
                    stringBuilder.Append(' ');
                    stringBuilder.Append(']');
                }
            }          
        }
    }

    /// <summary>
    /// Formats an object as "*******".
    /// </summary>
    /// <remarks>
    /// An instance of the class is typically exposed by the <see cref="HiddenFormatter{T}.Instance"/> property.
    /// </remarks>
    /// <typeparam name="T">Type of objects to format.</typeparam>
    public class HiddenFormatter<T> : Formatter<T>, IOverrideFormatter
    {
        private HiddenFormatter()
        {
        }

        /// <summary>
        /// Gets an instance of the <see cref="HiddenFormatter{T}"/> formatter.
        /// </summary>
        public static HiddenFormatter<T> Instance { get; } = new HiddenFormatter<T>();

        internal const string HiddenString = "*******";

        /// <summary>
        /// Writes an object to a specified <see cref="UnsafeStringBuilder"/>.
        /// </summary>
        /// <param name="stringBuilder">Target string builder.</param>
        /// <param name="value">Object to be formatted.</param>
        public override void Write(UnsafeStringBuilder stringBuilder, T value)
        {
            stringBuilder.Append(HiddenString);
        }
    }

    /// <summary>
    /// Formatter for <see cref="Lazy{T}"/>, which formats the value using the formatter of the <typeparamref name="TKind"/> role.
    /// </summary>
    public class LazyFormatter<TKind, T> : Formatter<Lazy<T>>
        where TKind : FormattingRole, new()
    {
        public override void Write(UnsafeStringBuilder stringBuilder, Lazy<T> value)
        {
            if (value == null)
            {
                stringBuilder.Append('n', 'u', 'l', 'l');
            }
            else if (!value.IsValueCreated)
            {
                stringBuilder.Append("not created");
            }
            else
            {
                FormatterRepository<TKind>.Get<T>().Write( stringBuilder, value.Value );
            }
        }
    }

    /// <summary>
    /// Formats an object as "&lt;out&gt;".
    /// </summary>
    /// <remarks>
    /// An instance of the class is typically exposed by the <see cref="OutFormatter{T}.Instance"/> property.
    /// </remarks>
    /// <typeparam name="T">Type of objects to format.</typeparam>
    public class OutFormatter<T> : Formatter<T>, IOverrideFormatter
    {
        private OutFormatter() { }

        /// <summary>
        /// Gets an instance of the <see cref="OutFormatter{T}"/> formatter.
        /// </summary>
        public static OutFormatter<T> Instance { get; } = new OutFormatter<T>();

        /// <summary>
        /// Writes an object to a specified <see cref="UnsafeStringBuilder"/>.
        /// </summary>
        /// <param name="stringBuilder">Target string builder.</param>
        /// <param name="value">Object to be formatted.</param>
        public override void Write(UnsafeStringBuilder stringBuilder, T value)
        {
            stringBuilder.Append("<out>");
        }
    }
}
