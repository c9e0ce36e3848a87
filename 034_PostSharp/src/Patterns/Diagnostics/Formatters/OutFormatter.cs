using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// Formatter that displays '&lt;out&gt;'.
    /// </summary>
    public class OutFormatter<T> : Formatter<T>, IOverrideFormatter
    {
        private OutFormatter() { }

        /// <summary>
        /// An instance of the <see cref="OutFormatter{T}"/>.
        /// </summary>
        public static OutFormatter<T> Instance { get; } = new OutFormatter<T>();

        /// <inheritdoc />
        public override void Write( UnsafeStringBuilder stringBuilder, T value )
        {
            stringBuilder.Append( "<out>" );
        }
    }
}
