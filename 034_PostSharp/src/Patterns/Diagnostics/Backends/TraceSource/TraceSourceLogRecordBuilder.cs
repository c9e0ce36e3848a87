using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    /// Builds a log entry whose was parameters captured as <see cref="string"/>, and which
    /// must eventually be emitted to the <see cref="TraceSourceLoggingBackend"/>.
    /// </summary>
    public class TraceSourceLogRecordBuilder : TextLogRecordBuilder
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TraceSourceLogRecordBuilder"/> class.
        /// </summary>
        /// <param name="backend">The <see cref="TraceSourceLoggingBackend"/>.</param>
        public TraceSourceLogRecordBuilder( TraceSourceLoggingBackend backend ) : base( backend )
        {
        }

        /// <inheritdoc />
        protected override void EmitRecord()
        {
            this.EmitRecord( true );
        }

        /// <inheritdoc />
        protected override void Write( UnsafeString message )
        {
            ((TraceSourceLoggingTypeSource) this.TypeSource).TraceSource.TraceEvent(TraceSourceLoggingTypeSource.GetEventType(this.Level), (int) this.RecordKind, message.ToString());
        }
    }
}
