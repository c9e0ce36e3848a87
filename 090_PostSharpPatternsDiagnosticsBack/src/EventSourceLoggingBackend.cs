/*
 * Supplies the EventSource kind of each object the logging framework asks for: categories, record
 * builders and thread contexts come from the three factory overrides, and each thread context is
 * handed the record builder it wraps.
 */
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    public class EventSourceLoggingBackend : LoggingBackend
    {
        public static readonly EventSourceLoggingBackend Instance = new EventSourceLoggingBackend();
        protected EventSourceLoggingBackend()
        {
        }
        protected override LoggingCategory CreateCategory( string role, Type type )
        {
            return new EventSourceLoggingCategory( role, type );
        }
        protected override LogRecordBuilder CreateRecordBuilder()
        {
            return new EventSourceRecordBuilder();
        }
        protected override ThreadLoggingContext CreateThreadContext( LogRecordBuilder recordBuilder )
        {
            return new EventSourceLoggingContext( recordBuilder );
        }
    }
}
