using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    /// <summary>
    /// Represents an <see cref="System.Diagnostics.Tracing.EventSource"/>-specific implementation of the <see cref="TextLogRecordBuilder"/> class.
    /// </summary>
    public class EventSourceLogRecordBuilder : TextLogRecordBuilder
    {
        readonly PostSharpEventSource eventSource;

        /// <summary>
        /// Creates a new instance of an <see cref="EventSourceLogRecordBuilder"/> class.
        /// </summary>
        /// <param name="backend">Reference to the backend interface.</param>
        public EventSourceLogRecordBuilder(EventSourceLoggingBackend backend) : base( backend )
        {
            this.eventSource = backend.EventSource;
        }

        /// <inheritdoc />
        protected override void AppendProlog()
        {
            if ( this.AppendRecordKind() )
            {
                this.RequirePunctuation(':');
            }
        }

        /// <inheritdoc />
        protected override void Write(UnsafeString message)
        {
            eventSource.Log( this.Level, this.RecordKind, this.TypeSource.Role, this.TypeSource.FullName, this.Context.Description, message, this.Context.IndentLevel);
        }

        /// <inheritdoc />
        protected override void EmitRecord()
        {
            base.EmitRecord(true);
        }
    }
}
