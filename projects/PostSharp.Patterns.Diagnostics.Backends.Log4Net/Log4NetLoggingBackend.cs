// The backend class of part 114, which the part's category and record builder name and no part holds.
using System;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.Log4Net
{
    /// <summary>
    /// A logging backend that writes the records to log4net, through the logger named after the role
    /// (see <see cref="Log4NetFormattingOptions.GetLogger"/>).
    /// </summary>
    public class Log4NetLoggingBackend : TextLoggingBackend
    {
        public Log4NetFormattingOptions Options { get; } = new Log4NetFormattingOptions();

        protected override LoggingTypeSource CreateTypeSource( LoggingNamespaceSource parent, Type type )
            => new Log4NetLoggingCategory( parent, type, this.Options );

        public override LogRecordBuilder CreateRecordBuilder() => new Log4NetRecordBuilder( this );

        protected override TextLoggingBackendOptions GetTextBackendOptions() => this.Options;
    }
}
