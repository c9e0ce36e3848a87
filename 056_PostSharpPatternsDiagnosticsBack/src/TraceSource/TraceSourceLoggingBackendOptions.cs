using System;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    /// Settings of the <see cref="TraceSourceLoggingBackend"/>.
    /// </summary>
    public class TraceSourceLoggingBackendOptions : TextLoggingBackendOptions
    {
        /// <summary>
        /// Function that returns a string keying the trace source for a given type.
        /// If two type sources return the same string, they will be redirected to the same output trace source.
        /// The same trace source can be used for multiple trace source names.
        /// By default, the <see cref="LoggingNamespaceSource.DisplayFullName"/> property is returned (the fully qualified name).
        /// </summary>
        public Func<TraceSourceLoggingTypeSource, string> GetTraceSourceName { get; set; } =
            typeSource => typeSource.DisplayFullName;
    }
}
