namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Represents a logging context that begins before an await and ends after.
    /// </summary>
    public abstract class AsyncLoggingContext : SuspendableLoggingContext
    {
        internal AsyncLoggingContext(LoggingBackend backend, LoggingContextKind kind)
            : base(backend, kind) { }

        /// <inheritdoc />
        public sealed override bool IsAsync => true;
    }
}
