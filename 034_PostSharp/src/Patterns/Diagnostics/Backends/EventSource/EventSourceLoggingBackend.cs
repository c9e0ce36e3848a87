using System.Diagnostics.Tracing;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    /// <summary>
    /// Options for the <see cref="EventSourceLoggingBackend"/>.
    /// </summary>
    public class EventSourceLoggingBackendOptions : TextLoggingBackendOptions
    {
        /// <inheritdoc />
        public override bool LogLevelIgnoredForSystemRecords => true;
    }

    /// <summary>
    /// A <see cref="LoggingBackend"/> that emits log messages to ETW (Event Tracing for Windows).
    /// </summary>
    public class EventSourceLoggingBackend : TextLoggingBackend
    {
        /// <summary>
        /// Gets the <see cref="PostSharpEventSource"/> to which log records are written.
        /// </summary>
        public PostSharpEventSource EventSource { get; }

        /// <summary>
        /// Gets the <see cref="EventSourceLoggingBackendOptions"/> of the current instance.
        /// </summary>
        public EventSourceLoggingBackendOptions Options { get; } = new EventSourceLoggingBackendOptions();

        /// <summary>
        /// Initializes a new instance of the <see cref="EventSourceLoggingBackend"/> class.
        /// </summary>
        /// <param name="eventSource">An <see cref="PostSharpEventSource"/> to which log records are written.</param>
        public EventSourceLoggingBackend(PostSharpEventSource eventSource)
        {
            this.EventSource = eventSource;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventSourceLoggingBackend"/> class.
        /// </summary>
        public EventSourceLoggingBackend() : this(new PostSharpEventSource())
        {
        }

        /// <inheritdoc />
        protected override LoggingTypeSource CreateTypeSource(LoggingNamespaceSource parent, System.Type type)
        {
            return new EventSourceLoggingTypeSource(parent, type);
        }

        /// <inheritdoc />
        public override LogRecordBuilder CreateRecordBuilder()
        {
            return new EventSourceLogRecordBuilder(this);
        }

        /// <inheritdoc />
        protected override TextLoggingBackendOptions GetTextBackendOptions()
        {
            return this.Options;
        }
    }
}
