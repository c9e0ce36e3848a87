using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    /// <summary>
    /// Options for <see cref="TraceLoggingBackend"/>.
    /// </summary>
    public class TraceFormattingOptions : TextFormattingOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TraceFormattingOptions"/> class using 
        /// default values.
        /// </summary>
        public TraceFormattingOptions() 
        {
        }
    }
}
