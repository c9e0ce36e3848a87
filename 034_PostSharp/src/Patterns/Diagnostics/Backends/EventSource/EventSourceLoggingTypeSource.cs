/*
 * Maps the framework's LogLevel values to ETW EventLevel values and uses that mapping to ask the
 * backend's event source whether a level is currently enabled.
 */
using System;
using System.Diagnostics.Tracing;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    /// <summary>
    /// A <see cref="LoggingTypeSource"/> for the <see cref="EventSourceLoggingBackend"/>.
    /// </summary>
    public class EventSourceLoggingTypeSource : LoggingTypeSource
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EventSourceLoggingTypeSource"/> class.
        /// </summary>
        /// <param name="parent">Parent <see cref="LoggingNamespaceSource"/>.</param>
        /// <param name="type">Logged type.</param>
        public EventSourceLoggingTypeSource(LoggingNamespaceSource parent, Type type) : base(parent, type)
        {
        }

        /// <inheritdoc />
        protected override bool IsBackendEnabled(LogLevel level)
        {
            // Trace and Debug both become Verbose, so an ETW session at Informational turns off
            // both.
            var eventLevel = GetEventLevel(level);
            // The cast relies on EventSourceLoggingBackend.CreateTypeSource creating these type
            // sources, so Backend is of that type.
            return ((EventSourceLoggingBackend) this.Backend).EventSource.IsEnabled(eventLevel);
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

                // None and any value outside Trace through Critical throw here instead of mapping
                // to an ETW level.
                default:
                    throw new ArgumentOutOfRangeException(nameof(level));
            }
        }
    }
}
