using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    /// <summary>
    /// Settings of the <see cref="EventSourceLoggingBackend"/>.
    /// </summary>
    public class EventSourceLoggingBackendOptions : TextLoggingBackendOptions
    {
        /// <inheritdoc />
        public override bool LogLevelIgnoredForSystemRecords => true;
    }
}
