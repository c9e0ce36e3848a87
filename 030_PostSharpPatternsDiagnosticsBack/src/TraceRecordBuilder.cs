/*
 * Builds one text log record at a time and writes it through System.Diagnostics.Trace. BeginRecord
 * saves the record's level and appends the intro. EmitRecord appends the epilogue and exception
 * details, then hands the text to Write. Defining TRACE keeps the conditional Trace calls compiled
 * in.
 */
#define TRACE

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    public class TraceRecordBuilder : TextRecordBuilder
    {
        private LogLevel level;
        /// <summary>
        /// The lock is static, so it serializes writes from every builder instance.
        /// Trace.IndentLevel is global, so setting it and writing must happen together under the
        /// lock.
        /// </summary>
        private static readonly object traceLock = new object();

        public override void BeginRecord(ThreadLoggingContext context, ref LogRecordInfo logRecordInfo,
            ref LogMemberInfo logMemberInfo)
        {
            base.BeginRecord(context, ref logRecordInfo, ref logMemberInfo);
            // Saved here because Write runs only after the record text is complete.
            level = logRecordInfo.Options.Level;
            AppendIntro(ref logRecordInfo, ref logMemberInfo);
        }

        public override void EmitRecord(bool release)
        {
            AppendEpilogue();
            AppendExceptionDetails();
            Write(GetString());
            if (release)
                Release();
        }

        protected override void Write(string message)
        {
            lock (traceLock)
            {
                System.Diagnostics.Trace.IndentLevel = Context.IndentLevel;
                // Trace, Debug and Info all go to TraceInformation. Any level not listed writes
                // nothing.
                switch (level)
                {
                    case LogLevel.Trace:
                    case LogLevel.Debug:
                    case LogLevel.Info:
                        System.Diagnostics.Trace.TraceInformation(message);
                        break;
                    case LogLevel.Warning:
                        System.Diagnostics.Trace.TraceWarning(message);
                        break;
                    case LogLevel.Error:
                    case LogLevel.Critical:
                        System.Diagnostics.Trace.TraceError(message);
                        break;
                }
            }
        }
    }
}
