// The backend and record builder of part 112, which hold only the category and options: the part's options name the
// category, and the category the options; no part holds the backend nor the record builder.
using System;
using Common.Logging;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.CommonLogging
{
    /// <summary>
    /// A logging backend that writes the records to Common.Logging, through the logger named after the role
    /// (see <see cref="CommonLoggingFormattingOptions.CreateLogger"/>).
    /// </summary>
    public class CommonLoggingLoggingBackend : TextLoggingBackend
    {
        public CommonLoggingFormattingOptions Options { get; } = new CommonLoggingFormattingOptions();

        protected override LoggingTypeSource CreateTypeSource( LoggingNamespaceSource parent, Type type )
            => new CommonLoggingLoggingCategory( parent, type, this.Options );

        public override LogRecordBuilder CreateRecordBuilder() => new CommonLoggingRecordBuilder( this );

        protected override TextLoggingBackendOptions GetTextBackendOptions() => this.Options;
    }

    /// <summary>
    /// Writes a record to the Common.Logging logger of its category, at the matching level.
    /// </summary>
    public class CommonLoggingRecordBuilder : TextLogRecordBuilder
    {
        public CommonLoggingRecordBuilder( CommonLoggingLoggingBackend backend ) : base( backend )
        {
        }

        protected override void Write( UnsafeString message )
        {
            ILog logger = ( (CommonLoggingLoggingCategory) this.TypeSource ).Logger;
            var text = message.ToString();
            var exception = this.ShouldLogExceptionDetails() ? this.Exception : null;

            switch ( this.Level )
            {
                case LogLevel.Trace:
                    logger.Trace( text, exception );
                    break;

                case LogLevel.Debug:
                    logger.Debug( text, exception );
                    break;

                case LogLevel.Info:
                    logger.Info( text, exception );
                    break;

                case LogLevel.Warning:
                    logger.Warn( text, exception );
                    break;

                case LogLevel.Error:
                    logger.Error( text, exception );
                    break;

                case LogLevel.Critical:
                    logger.Fatal( text, exception );
                    break;
            }
        }
    }
}
