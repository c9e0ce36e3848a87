/*
 * Thread context that passes its record builder to the base and ignores indentation: Indent and
 * Unindent are empty.
 */
namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    public class EventSourceLoggingContext : ThreadLoggingContext
    {
        public EventSourceLoggingContext( LogRecordBuilder recordBuilder ) : base( recordBuilder )
        {
        }
        public override void Indent()
        {
        }
        public override void Unindent()
        {
        }
    }
}
