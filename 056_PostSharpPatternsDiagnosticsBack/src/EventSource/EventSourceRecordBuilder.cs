using System.Diagnostics.Tracing;
using PostSharp.Patterns.Formatters;

// ReSharper disable ExceptionNotDocumented

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    /// <summary>
    /// A specialized <see cref="PostSharp.Patterns.Diagnostics.RecordBuilder"/>
    /// for the <see cref="EventSource"/> logging back-end.
    /// </summary>
    public class EventSourceRecordBuilder : TextRecordBuilder
    {
        private readonly PostSharpEventSource eventSource;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventSourceRecordBuilder"/> class.
        /// </summary>
        /// <param name="eventSource"></param>
        /// <param name="backend"></param>
        public EventSourceRecordBuilder(PostSharpEventSource eventSource, EventSourceLoggingBackend backend) : base( backend )
        {
            this.eventSource = eventSource;
        }


        /// <summary>
        /// Overrides <see cref="PostSharp.Patterns.Diagnostics.RecordBuilder.BeginActionText" />
        /// by appending the record kind.
        /// </summary>
        protected override void BeginActionText()
        {
            this.AppendRecordKind();
        }

        /// <summary>
        /// Called by <see cref="PostSharp.Patterns.Diagnostics.TextRecordBuilder.EmitRecord" /> to
        /// make the final output.
        /// </summary>
        /// <param name="message">Message.</param>
        protected override void Write( UnsafeString message )
        {
            this.eventSource.Log( this.Level, this.RecordKind, this.Category.FullName, this.GetContextDescription(), message.ToString(), this.Context.IndentLevel );
        }

        /// <summary>
        /// Emits the actual message.
        /// </summary>
        protected override void EmitRecord()
        {
            this.EmitRecord( true );
        }
    }
}
