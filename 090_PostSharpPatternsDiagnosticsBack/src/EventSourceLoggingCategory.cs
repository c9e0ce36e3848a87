/*
 * Decides whether a log level is on by mapping it to an EventSource level and asking the shared
 * event source whether any of its keywords is enabled at that level.
 */
using System;
using System.Diagnostics.Tracing;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    public class EventSourceLoggingCategory : LoggingCategory
    {
        public EventSourceLoggingCategory( string role, Type type ) : base( role, type )
        {
        }
        protected override bool IsBackendEnabled( LogLevel level )
        {
            var eventLevel = GetEventLevel( level );

            return eventLevel != null && PostSharpEventSource.Instance.IsEnabled( eventLevel.Value );
        }
        /// <summary>
        /// Trace and Debug both map to Verbose, and Fatal maps to Critical; None and any value not
        /// listed return null, which IsBackendEnabled treats as disabled.
        /// </summary>
        static EventLevel? GetEventLevel( LogLevel level )
        {
            switch ( level )
            {
                case LogLevel.None:
                    return null;
                case LogLevel.Trace:
                case LogLevel.Debug:
                    return EventLevel.Verbose;
                case LogLevel.Info:
                    return EventLevel.Informational;
                case LogLevel.Warning:
                    return EventLevel.Warning;
                case LogLevel.Error:
                    return EventLevel.Error;
                case LogLevel.Fatal:
                    return EventLevel.Critical;
            }

            return null;
        }
    }
}
