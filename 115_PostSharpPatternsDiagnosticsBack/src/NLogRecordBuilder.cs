/*
 * Sends each finished text record to NLog at the matching level. Write turns the formatted message
 * into a string and passes it to the logger held by the record's category. It relies on the
 * record's type source being an NLogLoggingCategory.
 */
using PostSharp.Patterns.Formatters;

using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.NLog
{
    public class NLogRecordBuilder : TextLogRecordBuilder
    {
        public NLogRecordBuilder(NLogLoggingBackend backend) : base(backend)
        {
        }

        protected override void EmitRecord()
        {
            base.EmitRecord(true);
        }

        protected override void Write(UnsafeString message)
        {
            // The message is converted once, before the level switch, so every branch sends the
            // same text.
            var textMessage = message.ToString();

            // The cast throws InvalidCastException if the type source is any other kind of
            // category. Using the cached logger avoids a lookup for every record.
            var logger = ((NLogLoggingCategory) this.TypeSource).Logger;
            // The cases mirror IsBackendEnabled. None or any other value matches no case, so
            // nothing is written, even though the string was already built.
            switch (this.Level)
            {
                case LogLevel.Trace:
                    logger.Trace(textMessage);
                    break;
                
                case LogLevel.Debug:
                    logger.Debug(textMessage);
                    break;
                
                case LogLevel.Info:
                    logger.Info(textMessage);
                    break;
                
                case LogLevel.Warning:
                    logger.Warn(textMessage);
                    break;
                
                case LogLevel.Error:
                    logger.Error(textMessage);
                    break;

                case LogLevel.Critical:
                    logger.Fatal(textMessage);
                    break;
            }
        }
    }
}
