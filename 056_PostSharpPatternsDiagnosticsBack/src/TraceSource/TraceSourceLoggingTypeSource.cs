using System;
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    /// Represents an implementation of the <see cref="LoggingTypeSource"/> class for the specified <see cref="TraceSourceLoggingBackend"/> logger.
    /// </summary>
    public class TraceSourceLoggingTypeSource : LoggingTypeSource
    {
        internal readonly System.Diagnostics.TraceSource TraceSource;

        /// <summary>
        ///     Creates a new instance of <see cref="TraceSourceLoggingTypeSource" />.
        /// </summary>
        /// <param name="parent">Parent <see cref="LoggingNamespaceSource"/> (namespace).</param>
        /// <param name="type">Type that generates tracing/logging records.</param>
        [Obsolete("Use the other constructor.")]
        public TraceSourceLoggingTypeSource(LoggingNamespaceSource parent, Type type) :
            this(parent, type.FullName, type)
        { }

        /// <summary>
        /// Creates a new instance of <see cref="TraceSourceLoggingTypeSource" />.
        /// </summary>
        /// <param name="parent">Parent <see cref="LoggingNamespaceSource"/> (namespace).</param>
        /// <param name="sourceName">The name of the source.</param>
        /// <param name="type">Type that generates tracing/logging records. Can be null for custom loggers.</param>
        public TraceSourceLoggingTypeSource(LoggingNamespaceSource parent, string sourceName, Type type = null) :
            base(parent, sourceName, type)
        {
            string traceSourceName = ((TraceSourceLoggingBackend)parent.Backend).Options.GetTraceSourceName(this);
            this.TraceSource = TraceSourceLoggingBackend.GetTraceSource( traceSourceName );
        }

        /// <inheritdoc />
        protected override bool IsBackendEnabled(LogLevel level)
        {
            var eventtype = GetEventType(level);
            return this.TraceSource.Switch.ShouldTrace(eventtype);
        }

        internal static TraceEventType GetEventType(LogLevel logLevel)
        {
            switch (logLevel)
            {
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
