using PostSharp.Patterns.Diagnostics.RecordBuilders;
using System.Diagnostics.Tracing;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    /// <summary>
    /// A logging backend that writes into the Event Tracing For Windows (ETW).
    /// </summary>
    public class EventSourceLoggingBackend : TextLoggingBackend
    {
        /// <summary>
        /// Shared by every type source and record builder of this backend: type sources ask it
        /// which levels are enabled, and builders write records through it.
        /// </summary>
        public PostSharpEventSource EventSource { get; }

        public EventSourceLoggingBackendOptions Options { get; } = new EventSourceLoggingBackendOptions();


        /// <summary>
        /// Initializes a new <see cref="EventSourceLoggingBackend"/>.
        /// </summary>
        /// <param name="eventSource">The underlying event source provider.</param>
        public EventSourceLoggingBackend( PostSharpEventSource eventSource )
        {
            this.EventSource = eventSource;
        }

        /// <summary>
        /// Initializes a new <see cref="EventSourceLoggingBackend"/> with a default event provider.
        /// </summary>
        public EventSourceLoggingBackend() : this( new PostSharpEventSource() )
        {
        }

        protected override LoggingTypeSource CreateTypeSource( LoggingNamespaceSource parent, System.Type type )
        {
            return new EventSourceLoggingTypeSource( parent, type );
        }

        public override LogRecordBuilder CreateRecordBuilder()
        {
            return new EventSourceLogRecordBuilder( this );
        }

        /// <summary>
        /// The text base reads its formatting settings through this override, so changes to Options
        /// apply here.
        /// </summary>
        protected override TextLoggingBackendOptions GetTextBackendOptions()
        {
            return this.Options;
        }
    }
}
