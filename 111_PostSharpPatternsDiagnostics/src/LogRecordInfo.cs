/*
 * Pairs a log record's kind with its logging options in one read-only value, both set by the
 * constructor.
 */
namespace PostSharp.Patterns.Diagnostics
{
    public  struct LogRecordInfo
    {
        public LogRecordInfo(LogRecordKind recordKind, LoggingOptions options)
        {
            this.Options = options;
            this.RecordKind = recordKind;
        }


        public LoggingOptions Options { get; }
        
        public LogRecordKind RecordKind { get; }
    }
}
