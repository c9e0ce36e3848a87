namespace PostSharp.Patterns.Diagnostics.Backends.Null
{
    /// <summary>
    /// The null logging context. Ignores all log records.
    /// </summary>
    internal sealed class NullLoggingContext : ThreadLoggingContext
    {
        /// <summary>
        /// Initializes a new <see cref="NullLoggingContext" />.
        /// </summary>
        /// <param name="backend">Backend which created the context.</param>
        public NullLoggingContext( LoggingBackend backend )
            : base( backend, NullRecordBuilder.Instance )
        {
        }

        /// <inherit />
        public override void Indent()
        {
        }

        /// <inherit />
        public override void Unindent()
        {
        }
    }
}
