/*
 * Text backend options for the Trace backend; it adds no settings.
 */
namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    public class TraceLoggingBackendOptions : TextLoggingBackendOptions
    {
    }
}
