namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    /// <summary>
    /// Formatting options of <see cref="TraceLoggingBackend"/>.
    /// </summary>
    public class TraceFormattingOptions : TextFormattingOptions
    {
    }
}
