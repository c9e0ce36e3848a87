using System;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    /// Read only in each type source's constructor, so changing GetTraceSourceName later does not
    /// move existing type sources.
    /// </summary>
    public class TraceSourceLoggingBackendOptions : TextLoggingBackendOptions
    {
        /// <summary>
        /// Gets or sets a function that returns the trace source name given a <see cref="TraceSourceLoggingTypeSource"/>.
        /// The default value is <see cref="LoggingTypeSource.Role"/>
        /// </summary>
        public Func<TraceSourceLoggingTypeSource, string> GetTraceSourceName { get; set; } = ( typeSource => typeSource.Role );
    }
}
