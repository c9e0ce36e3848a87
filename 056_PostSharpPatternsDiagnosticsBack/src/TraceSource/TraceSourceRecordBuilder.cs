using System.Diagnostics;
using PostSharp.Patterns.Diagnostics.Backends.TraceSource;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    /// A specialized <see cref="PostSharp.Patterns.Diagnostics.RecordBuilder"/>
    /// for the <see cref="TraceSource"/> logging back-end.
    /// </summary>
    public class TraceSourceRecordBuilder : TextRecordBuilder
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TraceSourceRecordBuilder"/> class.
        /// </summary>
        /// <param name="backend"></param>
        public TraceSourceRecordBuilder( TraceSourceLoggingBackend backend) : base( backend )
        {
        }
       
        /// <summary>
        /// Emits the actual message.
        /// </summary>
        protected override void EmitRecord()
        {

            this.EmitRecord( true );
        }

        /// <summary>
        /// Called by <see cref="PostSharp.Patterns.Diagnostics.TextRecordBuilder.EmitRecord" /> to
        /// make the final output.
        /// </summary>
        /// <param name="message">Message.</param>
        protected override void Write( UnsafeString message )
        {
            ((TraceSourceLoggingCategory)this.Category).TraceSource.TraceEvent( TraceSourceLoggingCategory.GetEventType( this.Level ), (int) this.RecordKind,  message.ToString() );
        }
    }
}
