/*
 * Decides whether a category logs at a given level by asking the backend's event source, after
 * translating the library's log level to an EventLevel.
 */
using System;
using System.Diagnostics.Tracing;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    public class EventSourceLoggingCategory : LoggingCategory
    {
        public EventSourceLoggingCategory(LoggingCategoryNamespace parent, string role, Type type)
            : base(parent, role, type)
        {
        }

        protected override bool IsBackendEnabled(LogLevel level)
        {
            var eventLevel = GetEventLevel(level);
            // The cast requires the category to belong to an EventSourceLoggingBackend; with any
            // other backend type it throws InvalidCastException.
            return ((EventSourceLoggingBackend)Backend).EventSource.IsEnabled(eventLevel);
        }

        private static EventLevel GetEventLevel(LogLevel level)
        {
            switch (level)
            {
                // Trace and Debug both map to Verbose, so the event source cannot enable one
                // without the other.
                case LogLevel.Trace:
                case LogLevel.Debug:
                    return EventLevel.Verbose;

                case LogLevel.Info:
                    return EventLevel.Informational;

                case LogLevel.Warning:
                    return EventLevel.Warning;

                case LogLevel.Error:
                    return EventLevel.Error;

                case LogLevel.Critical:
                    return EventLevel.Critical;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
