/*
 * Writes each finished text record to the TraceSource held by the record's type source.
 */
using PostSharp.Patterns.Formatters;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    public class TraceSourceLogRecordBuilder : TextLogRecordBuilder
    {
        public TraceSourceLogRecordBuilder( TraceSourceLoggingBackend backend )
            : base( backend )
        {
        }

        protected override void EmitRecord()
        {
            this.EmitRecord( true );
        }

        protected override void Write( UnsafeString message )
        {
            var typeSource = ((TraceSourceLoggingTypeSource)this.TypeSource);
            // The level selects the TraceEventType through GetEventType, and the numeric value of
            // the record kind becomes the event id.
            typeSource.TraceSource.TraceEvent( TraceSourceLoggingTypeSource.GetEventType( this.Level ), (int) this.RecordKind, message.ToString() );
        }
    }
}
