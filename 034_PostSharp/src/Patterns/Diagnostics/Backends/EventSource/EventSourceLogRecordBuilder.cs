using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    /// <summary>
    /// Builds a log entry whose was parameters captured as <see cref="string"/>, and which
    /// must eventually be emitted to the <see cref="EventSourceLoggingBackend"/>.
    /// </summary>
    public class EventSourceLogRecordBuilder : TextLogRecordBuilder
    {
        private readonly PostSharpEventSource eventSource;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventSourceLogRecordBuilder"/> class.
        /// </summary>
        /// <param name="backend">The <see cref="EventSourceLoggingBackend"/>.</param>
        public EventSourceLogRecordBuilder( EventSourceLoggingBackend backend ) : base( backend )
        {
            this.eventSource = backend.EventSource;
        }

        /// <inheritdoc />
        protected override void AppendProlog()
        {
            if ( this.AppendRecordKind() )
            {
                this.RequirePunctuation( ':' );
            }
        }

        /// <inheritdoc />
        protected override void Write( Formatters.UnsafeString message )
        {
            this.eventSource.Log(
                this.Level,
                this.RecordKind,
                this.TypeSource.Role,
                this.TypeSource.FullName,
                this.Context.Description,
                message,
                Context.IndentLevel );
        }

        /// <inheritdoc />
        protected override void EmitRecord()
        {
            this.EmitRecord( true );
        }
    }
}
