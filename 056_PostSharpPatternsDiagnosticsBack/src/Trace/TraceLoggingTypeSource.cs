using System;
#if TRACE

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    /// <summary>
    /// Represents an implementation of the <see cref="LoggingTypeSource"/> class for the <see cref="TraceLoggingBackend"/> logger.
    /// </summary>
    public class TraceLoggingTypeSource : LoggingTypeSource
    {
        /// <summary>
        ///     Creates a new instance of <see cref="TraceLoggingTypeSource" />.
        /// </summary>
        /// <param name="parent">Parent <see cref="LoggingNamespaceSource"/> (namespace).</param>
        /// <param name="type">Type that generates tracing/logging records.</param>
        public TraceLoggingTypeSource(LoggingNamespaceSource parent, Type type) :
            base(parent, type.FullName, type)
        { }

        /// <inheritdoc />
        protected override bool IsBackendEnabled(LogLevel level)
        {
            return true;
        }
    }
}
#endif
