using System.Diagnostics;
#if TRACE
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Diagnostics.Runtime;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    /// <summary>
    /// Builder of log records for the <see cref="T:PostSharp.Patterns.Diagnostics.Backends.Trace.TraceLoggingBackend" />.
    /// </summary>
    public class TraceLogRecordBuilder : TextLogRecordBuilder
    {
        private static readonly object traceLock = new object();
        private readonly TraceLoggingBackend backend;

        /// <summary>Initializes a new instance of the <see cref="T:PostSharp.Patterns.Diagnostics.Backends.Trace.TraceLogRecordBuilder" /> class.</summary>
        /// <param name="backend">Backend where the log will be sent.</param>
        public TraceLogRecordBuilder(TraceLoggingBackend backend)
            : base( backend )
        {
            this.backend = backend;
        }

        /// <inheritdoc />
        protected override void EmitRecord()
        {
            base.EmitRecord(true);
        }

        /// <inheritdoc />
        protected override void Write(UnsafeString message)
        {
            if (this.backend.SecondStageSource != null)
            {
                this.backend.SecondStageSource.TraceEvent(this.TranslateLogLevel(this.Level), 0, message.ToString());
            }
            else
            {
                // This lock mimics the lock of the original trace methods. Because we'll manipulate the indent level for the current
                // thread, we want to be the only trace method working this way, because multiple threads could be
                // manipulating it at the same time, causing inconsistency problems.
                lock (traceLock)
                {
                    System.Diagnostics.Trace.IndentLevel = ((LoggingContext) this.ThreadContext).IndentLevel;
                    switch (this.Level)
                    {
                        case LogLevel.Debug:
                        case LogLevel.Trace:
                        case LogLevel.Info:
                            System.Diagnostics.Trace.TraceInformation(message.ToString());
                            break;
                        case LogLevel.Warning:
                            System.Diagnostics.Trace.TraceWarning(message.ToString());
                            break;
                        case LogLevel.Error:
                        case LogLevel.Critical:
                            System.Diagnostics.Trace.TraceError(message.ToString());
                            break;
                    }
                }
            }
        }

        private TraceEventType TranslateLogLevel(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Info:
                    return TraceEventType.Information;

                case LogLevel.Warning:
                    return TraceEventType.Warning;

                case LogLevel.Error:
                    return TraceEventType.Error;

                case LogLevel.Critical:
                    return TraceEventType.Critical;

                default:
                    return TraceEventType.Verbose;
            }
        }
    }
}
#endif
