using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// Formatter that redacts the formatted value by replacing it with a string of '*' chars.
    /// </summary>
    /// <typeparam name="T">Type of the object to redact.</typeparam>
    public class HiddenFormatter<T> : Formatter<T>, IOverrideFormatter
    {
        internal const string HiddenString = "*******";

        private HiddenFormatter() { }

        /// <summary>
        /// An instance of the <see cref="HiddenFormatter{T}"/>.
        /// </summary>
        public static HiddenFormatter<T> Instance { get; } = new HiddenFormatter<T>();

        /// <inheritdoc />
        public override void Write( UnsafeStringBuilder stringBuilder, T value )
        {
            stringBuilder.Append( HiddenString );
        }
    }
}
