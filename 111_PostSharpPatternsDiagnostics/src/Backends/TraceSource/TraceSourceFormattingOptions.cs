using System;
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    /// Describes the formatting options of the <see cref="TraceSourceLoggingBackend"/>.
    /// </summary>
    public class TraceSourceFormattingOptions : TextFormattingOptions
    {
        /// <summary>
        /// Gets of sets a delegate that returns the <see cref="System.Diagnostics.TraceSource"/> 
        /// to be used by the <see cref="TraceSourceLoggingBackend"/> given a logging category.
        /// The default value of this property is <see cref="TraceSourceLoggingBackend.GetTraceSource(string)"/>.
        /// </summary>
        public Func<TraceSourceLoggingCategory, System.Diagnostics.TraceSource> GetTraceSource { get; set; } = category => TraceSourceLoggingBackend.GetTraceSource(category.Role);
    }
}
