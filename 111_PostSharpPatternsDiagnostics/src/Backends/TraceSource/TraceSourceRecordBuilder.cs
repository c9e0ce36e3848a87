/*
 * Sends each finished record to its category's TraceSource, with the level mapped to an event type
 * and the record kind as event id.
 */
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    /// Log record builder of the <see cref="TraceSourceLoggingBackend"/>.
    /// </summary>
    public class TraceSourceRecordBuilder : TextRecordBuilder
    {
        public TraceSourceRecordBuilder(TraceSourceLoggingBackend backend) : base(backend)
        {
        }

        protected override void EmitRecord()
        {
            this.EmitRecord( true );
        }



        protected override void Write(PostSharp.Patterns.Formatters.UnsafeString message)
        {
            // The cast succeeds only for categories made by
            // TraceSourceLoggingBackend.CreateCategory; other categories throw
            // InvalidCastException here.
            var category = (TraceSourceLoggingCategory)this.Category;
            category.TraceSource.TraceEvent( TraceSourceLoggingCategory.GetEventType( this.Level ), (int)this.RecordKind, message.ToString() );
        }
    }
}
