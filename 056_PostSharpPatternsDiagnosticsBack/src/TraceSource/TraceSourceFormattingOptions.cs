using System;
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    /// Options for <see cref="TraceSourceLoggingBackend"/>.
    /// </summary>
    public class TraceSourceFormattingOptions : TextFormattingOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TraceSourceFormattingOptions"/> class using 
        /// default values.
        /// </summary>
        public TraceSourceFormattingOptions()
        {
        }

        /// <summary>
        /// Gets or sets a delegates that returns a fallback TraceSource if the backend
        /// does not have one corresponding to the category. The default implementation of 
        /// this method calls <see cref="TraceSourceLoggingBackend.GetTraceSource"/>.
        /// </summary>
        public Func<TraceSourceLoggingCategory, System.Diagnostics.TraceSource> GetTraceSource { get; set; } =
            category => TraceSourceLoggingBackend.GetTraceSource(category.Role);
    }
}
