namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    /// <summary>
    /// The <see cref="ThreadLoggingContext" /> for the <see cref="EventSourceBackend" />.
    /// </summary>
    public class EventSourceLoggingContext : ThreadLoggingContext
    {
        /// <summary>
        /// Initializes a new <see cref="EventSourceLoggingContext" />.
        /// </summary>
        /// <param name="backend">Backend which created the current instance.</param>
        /// <param name="recordBuilder">Log record builder associated with the current context.</param>
        public EventSourceLoggingContext( LoggingBackend backend, LogRecordBuilder recordBuilder )
            : base( backend, recordBuilder )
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
