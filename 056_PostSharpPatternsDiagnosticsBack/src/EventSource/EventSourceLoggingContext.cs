/*
 * Logging context that passes its backend and record builder to the base class and ignores
 * indentation.
 */
using System.Diagnostics.Tracing;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    public class EventSourceLoggingContext : ThreadLoggingContext
    {
        public EventSourceLoggingContext(LoggingBackend backend, LogRecordBuilder recordBuilder) : base(backend, recordBuilder)
        {
        }

        /// <summary>
        /// Both indentation overrides are empty, so indent and unindent calls change nothing here.
        /// </summary>
        public override void Indent()
        {

        }

        public override void Unindent() { }
    }
}
