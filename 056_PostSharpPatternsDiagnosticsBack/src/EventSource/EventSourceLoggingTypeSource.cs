using System;
using System.Diagnostics.Tracing;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    /// <summary>
    /// Represents an implementation of the <see cref="LoggingTypeSource"/> class for the specified <see cref="EventSourceLoggingBackend"/> logger.
    /// </summary>
    public class EventSourceLoggingTypeSource : LoggingTypeSource
    {
        /// <summary>
        /// Creates a new instance of the <see cref="EventSourceLoggingTypeSource" />.
        /// </summary>
        /// <param name="parent">Parent <see cref="LoggingNamespaceSource"/> (namespace).</param>
        /// <param name="type">Type that generates tracing/logging records.</param>
        public EventSourceLoggingTypeSource( LoggingNamespaceSource parent, Type type ) :
            base(parent, type.FullName, type)
        { }

        /// <inheritdoc />
        protected override bool IsBackendEnabled(LogLevel level)
        {
            EventLevel eventLevel = GetEventLevel( level );

            return ((EventSourceLoggingBackend)this.Backend).EventSource.IsEnabled( eventLevel );
        }

        internal static EventLevel GetEventLevel(LogLevel level)
        {
            switch (level)
            {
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
                    throw new ArgumentOutOfRangeException(nameof(level));
            }
        }
    }
}
