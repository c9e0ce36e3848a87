/*
 * Binds each logged type to a TraceSource named by the backend's GetTraceSourceName option, and
 * maps log levels to TraceEventType for both filtering and writing.
 */
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    public class TraceSourceLoggingTypeSource : LoggingTypeSource
    {
        internal readonly System.Diagnostics.TraceSource TraceSource;

        public TraceSourceLoggingTypeSource( LoggingNamespaceSource parent, System.Type type )
            : base( parent, type )
        {
            // The name is computed once, in the constructor, so changing GetTraceSourceName later
            // affects only type sources created after the change.
            var name = ((TraceSourceLoggingBackend)parent.Backend).Options.GetTraceSourceName( this );
            this.TraceSource = TraceSourceLoggingBackend.GetTraceSource( name );
        }

        protected override bool IsBackendEnabled( LogLevel level )
        {
            // Filtering is delegated to the trace source's switch, so the level configured on that
            // switch controls which records are enabled.
            return this.TraceSource.Switch.ShouldTrace( GetEventType( level ) );
        }

        internal static TraceEventType GetEventType( LogLevel logLevel )
        {
            switch ( logLevel )
            {
                // None and any unrecognized level map to 0, a value that matches no TraceEventType
                // member.
                case LogLevel.None:
                    return 0;

                case LogLevel.Trace:
                case LogLevel.Debug:
                    return TraceEventType.Verbose;

                case LogLevel.Info:
                    return TraceEventType.Information;

                case LogLevel.Warning:
                    return TraceEventType.Warning;

                case LogLevel.Error:
                    return TraceEventType.Error;

                case LogLevel.Critical:
                    return TraceEventType.Critical;

                default:
                    return 0;
            }
        }
    }
}
