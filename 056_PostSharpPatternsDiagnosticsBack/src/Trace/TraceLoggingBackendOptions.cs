using System.Diagnostics;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    /// <summary>
    /// Settings of the <see cref="TraceLoggingBackend"/>. 
    /// </summary>
    public class TraceLoggingBackendOptions : TextLoggingBackendOptions
    {

    }
}
