/*
 * Binds each logged type to a System.Diagnostics.TraceSource and filters levels through that
 * source's switch. The constructor gets a name from the backend options' delegate, by default the
 * type's display full name, and fetches a cached source, so types that resolve to the same name
 * share one source.
 */
using System;
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    /// A <see cref="LoggingTypeSource"/> for the <see cref="TraceSourceLoggingBackend"/>.
    /// </summary>
    public class TraceSourceLoggingTypeSource : LoggingTypeSource
    {
        /// <summary>
        /// Held strongly here, which keeps the backend's weakly cached source alive while this type
        /// source lives.
        /// </summary>
        internal readonly System.Diagnostics.TraceSource TraceSource;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="TraceSourceLoggingTypeSource"/> class.
        /// </summary>
        /// <param name="parent">Parent <see cref="LoggingNamespaceSource"/>.</param>
        /// <param name="type">Logged type.</param>
        public TraceSourceLoggingTypeSource(LoggingNamespaceSource parent, Type type) : base(parent, type)
        {
            // The delegate receives this instance after the base constructor has run, so
            // properties such as DisplayFullName are readable.
            var traceSourceName = ((TraceSourceLoggingBackend) parent.Backend).Options.GetTraceSourceName(this);
            this.TraceSource = TraceSourceLoggingBackend.GetTraceSource(traceSourceName);
        }

        /// <inheritdoc />
        protected override bool IsBackendEnabled(LogLevel level)
        {
            return this.TraceSource.Switch.ShouldTrace(GetEventType(level));
        }

        internal static TraceEventType GetEventType(LogLevel logLevel)
        {
            switch (logLevel)
            {
                // Zero matches no switch bits, so ShouldTrace returns false for None and unknown
                // levels.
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
