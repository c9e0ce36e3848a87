using System.Diagnostics;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    /// Represents a specialized text record builder designed to produce <see cref="System.Diagnostics.TraceSource"/> records. Exposes extra logging information not available in the <see cref="TextLogRecordBuilder"/> class.
    /// </summary>
    public class TraceSourceLogRecordBuilder : TextLogRecordBuilder
    {
        /// <summary>
        /// Creates a new instance of an <see cref="TraceSourceLogRecordBuilder"/> class.
        /// </summary>
        /// <param name="backend">Reference to the backend interface.</param>
        public TraceSourceLogRecordBuilder(TraceSourceLoggingBackend backend ) : base( backend ) { }

        /// <inheritdoc />
        protected override void EmitRecord()
        {
            base.EmitRecord(true);
        }

        /// <inheritdoc />
        protected override void Write( UnsafeString message )
        {
            ((TraceSourceLoggingTypeSource) this.TypeSource).TraceSource.TraceEvent( TraceSourceLoggingTypeSource.GetEventType(this.Level), (int)this.RecordKind, message.ToString());
        }
    }
}
