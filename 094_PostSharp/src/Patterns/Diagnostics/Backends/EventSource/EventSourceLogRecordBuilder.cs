/*
 * Formats log records as text and sends each finished one to the PostSharpEventSource that the
 * constructor reads from the owning backend. Each write passes the level, record kind, the type
 * source's role and full type name, a context description, the message and the current indent
 * level.
 */
using PostSharp.Patterns.Formatters;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    public class EventSourceLogRecordBuilder : TextLogRecordBuilder
    {
        private readonly PostSharpEventSource eventSource;

        /// <summary>
        /// Initializes a new <see cref="EventSourceLogRecordBuilder"/>.
        /// </summary>
        /// <param name="backend">The backend that owns the record builder.</param>
        public EventSourceLogRecordBuilder( EventSourceLoggingBackend backend )
            : base( backend )
        {
            this.eventSource = backend.EventSource;
        }

        /// <summary>
        /// Only the record kind goes before the message body.
        /// </summary>
        protected override void AppendProlog()
        {
            this.AppendRecordKind();
        }

        protected override void Write( UnsafeString message )
        {
            // Indent level is passed on as data.
            this.eventSource.Log( Level, RecordKind, TypeSource.Role, TypeSource.FullName, this.GetContextDescriptionUnsafe(), message, this.Context.IndentLevel );
        }

        protected override void EmitRecord()
        {
            this.EmitRecord( true );
        }
    }
}
