/*
 * Connects System.Diagnostics.Trace to the text logging backend: it creates a
 * TraceLoggingTypeSource for each type and a TraceLogRecordBuilder for each record.
 */
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    /// <summary>
    /// A logging backend that writes into <see cref="System.Diagnostics.Trace"/>.
    /// </summary>
    public class TraceLoggingBackend : TextLoggingBackend
    {
        public TraceLoggingBackendOptions Options { get; } = new TraceLoggingBackendOptions();

        protected override LoggingTypeSource CreateTypeSource( LoggingNamespaceSource parent, System.Type type )
        {
            return new TraceLoggingTypeSource( parent, type );
        }

        public override LogRecordBuilder CreateRecordBuilder()
        {
            return new TraceLogRecordBuilder( this );
        }

        /// <summary>
        /// Returns the same Options instance each time, so the base class reads the object that a
        /// caller configures through Options.
        /// </summary>
        protected override TextLoggingBackendOptions GetTextBackendOptions()
        {
            return this.Options;
        }
    }
}
