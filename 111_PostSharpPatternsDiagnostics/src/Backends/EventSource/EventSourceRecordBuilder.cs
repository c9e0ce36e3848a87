/*
 * Formats log records as text and passes each finished message to the event source, along with the
 * record's level, kind, category full name, context description and indent level. The text written
 * at the start of an action holds only the record kind.
 */
namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    public class EventSourceRecordBuilder : TextRecordBuilder
    {
        private readonly PostSharpEventSource eventSource;

        public EventSourceRecordBuilder(PostSharpEventSource eventSource, EventSourceLoggingBackend backend) : base(backend)
        {
            this.eventSource = eventSource;
        }

        protected override void BeginActionText()
        {
            this.AppendRecordKind();
        }

        protected override void Write(PostSharp.Patterns.Formatters.UnsafeString message)
        {
            this.eventSource.Log(this.Level, this.RecordKind, this.Category.FullName, this.GetContextDescription(), message.ToString(), this.Context.IndentLevel);
        }

        protected override void EmitRecord()
        {
            this.EmitRecord(true);
        }
    }
}
