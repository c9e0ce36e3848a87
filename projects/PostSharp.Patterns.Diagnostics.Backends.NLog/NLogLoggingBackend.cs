// The backend class of part 115, which the part's category and record builder name and no part holds.
using System;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.NLog
{
    /// <summary>
    /// A logging backend that writes the records to NLog, through the logger named after the role
    /// (see <see cref="NLogFormattingOptions.GetLogger"/>).
    /// </summary>
    public class NLogLoggingBackend : TextLoggingBackend
    {
        public NLogFormattingOptions Options { get; } = new NLogFormattingOptions();

        protected override LoggingTypeSource CreateTypeSource( LoggingNamespaceSource parent, Type type )
            => new NLogLoggingCategory( parent, type, this.Options );

        public override LogRecordBuilder CreateRecordBuilder() => new NLogRecordBuilder( this );

        protected override TextLoggingBackendOptions GetTextBackendOptions() => this.Options;
    }
}
