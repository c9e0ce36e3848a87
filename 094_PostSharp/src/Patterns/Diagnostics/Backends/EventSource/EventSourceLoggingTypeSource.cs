/*
 * Decides per log level whether logging for a type reaches the backend, by asking the backend's
 * event source whether the matching ETW event level is enabled.
 */
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    public class EventSourceLoggingTypeSource : LoggingTypeSource
    {
        public EventSourceLoggingTypeSource( LoggingNamespaceSource parent, Type type )
            : base( parent, type )
        {
        }

        protected override bool IsBackendEnabled( LogLevel level )
        {
            // Trace and Debug both map to Verbose, so enabling Verbose on the event source turns
            // on both levels.
            var etwLevel = GetEventLevel( level );
            return ((EventSourceLoggingBackend) this.Backend).EventSource.IsEnabled( etwLevel );
        }

        internal static System.Diagnostics.Tracing.EventLevel GetEventLevel( LogLevel logLevel )
        {
            switch ( logLevel )
            {
                case LogLevel.Trace:
                case LogLevel.Debug:
                    return System.Diagnostics.Tracing.EventLevel.Verbose;

                case LogLevel.Info:
                    return System.Diagnostics.Tracing.EventLevel.Informational;

                case LogLevel.Warning:
                    return System.Diagnostics.Tracing.EventLevel.Warning;

                case LogLevel.Error:
                    return System.Diagnostics.Tracing.EventLevel.Error;

                case LogLevel.Critical:
                    return System.Diagnostics.Tracing.EventLevel.Critical;

                // Any value other than Trace through Critical, such as LogLevel.None, throws here,
                // and IsBackendEnabled passes that exception on.
                default:
                    throw new ArgumentOutOfRangeException( "level" );
            }
        }
    }
}
