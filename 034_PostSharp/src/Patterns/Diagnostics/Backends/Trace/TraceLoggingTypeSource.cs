using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    /// <summary>
    /// A <see cref="LoggingTypeSource"/> for the <see cref="TraceLoggingBackend"/>.
    /// </summary>
    public class TraceLoggingTypeSource : LoggingTypeSource
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TraceLoggingTypeSource"/> class.
        /// </summary>
        /// <param name="parent">Parent <see cref="LoggingNamespaceSource"/>.</param>
        /// <param name="type">Logged type.</param>
        public TraceLoggingTypeSource(LoggingNamespaceSource parent, Type type) : base(parent, type)
        {
        }

        /// <inheritdoc />
        protected override bool IsBackendEnabled(LogLevel level)
        {
            return true;
        }
    }
}
