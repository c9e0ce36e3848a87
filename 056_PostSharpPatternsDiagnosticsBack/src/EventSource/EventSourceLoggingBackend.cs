using System;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Diagnostics.Runtime;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    /// <summary>
    ///     Backend for logging via <see cref="System.Diagnostics.Tracing.EventSource" />.
    /// </summary>
    public class EventSourceLoggingBackend : TextLoggingBackend
    {
        /// <summary>
        ///     Gets the <see cref="System.Diagnostics.Tracing.EventSource" /> into which the events are logged.
        /// </summary>
        public PostSharpEventSource EventSource { get; }

        /// <summary>
        ///     Gets a custom settings object for this backend. 
        /// </summary>
        public EventSourceLoggingBackendOptions Options { get; } = new EventSourceLoggingBackendOptions();

        /// <summary>
        ///     Initializes a new instance of the <see cref="EventSourceLoggingBackend" /> class.
        /// </summary>
        /// <param name="eventSource">The <see cref="PostSharpEventSource" />.</param>
        public EventSourceLoggingBackend(PostSharpEventSource eventSource)
        {
            this.EventSource = eventSource;
        }

        /// <summary>
        /// Parameterless constructor of the <see cref="EventSourceLoggingBackend"/> class.
        /// </summary>
        public EventSourceLoggingBackend() : this(new PostSharpEventSource()) { }

        /// <inheritdoc />
        protected override LoggingTypeSource CreateTypeSource(LoggingNamespaceSource parent, Type type)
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
            return Options;
        }
    }
}
