using System.Diagnostics;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    /// <summary>
    /// Options for the <see cref="TraceLoggingBackend"/>.
    /// </summary>
    public class TraceLoggingBackendOptions : TextLoggingBackendOptions
    {
    }

    /// <summary>
    /// A <see cref="LoggingBackend"/> that emits log messages to classes implementing <see cref="TraceListener"/>.
    /// </summary>
    public class TraceLoggingBackend : TextLoggingBackend
    {
        /// <summary>
        /// Gets the <see cref="TraceLoggingBackendOptions"/> of the current instance.
        /// </summary>
        public TraceLoggingBackendOptions Options { get; } = new TraceLoggingBackendOptions();

        /// <inheritdoc />
        protected override LoggingTypeSource CreateTypeSource(LoggingNamespaceSource parent, System.Type type)
        {
            return new TraceLoggingTypeSource(parent, type);
        }

        /// <inheritdoc />
        public override LogRecordBuilder CreateRecordBuilder()
        {
            return new TraceLogRecordBuilder(this);
        }

        /// <inheritdoc />
        protected override TextLoggingBackendOptions GetTextBackendOptions()
        {
            return this.Options;
        }
    }
}
