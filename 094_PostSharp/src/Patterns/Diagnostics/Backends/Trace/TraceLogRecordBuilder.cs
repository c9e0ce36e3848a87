/*
 * Writes each finished text record to System.Diagnostics.Trace, using TraceInformation,
 * TraceWarning or TraceError according to the record's level.
 */
using PostSharp.Patterns.Formatters;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    public class TraceLogRecordBuilder : TextLogRecordBuilder
    {
        public TraceLogRecordBuilder( TraceLoggingBackend backend )
            : base( backend )
        {
        }

        protected override void EmitRecord()
        {
            this.EmitRecord( true );
        }

        // Trace is not thread safe.
        private static readonly object traceLock = new object();

        protected override void Write( UnsafeString message )
        {
            // One static lock serializes writers across all builder instances, so the global
            // IndentLevel set below cannot be changed by another thread before this message is
            // written.
            lock ( traceLock )
            {
                // Trace.IndentLevel is shared by the whole process, so it is set from the calling
                // thread's context on every write.
                System.Diagnostics.Trace.IndentLevel = ThreadContext.IndentLevel;

                // Trace, Debug and Info become information entries, and Error and Critical become
                // error entries; any other level writes nothing.
                switch ( this.Level )
                {
                    case LogLevel.Trace:
                    case LogLevel.Debug:
                    case LogLevel.Info:
                        System.Diagnostics.Trace.TraceInformation( message.ToString() );
                        break;

                    case LogLevel.Warning:
                        System.Diagnostics.Trace.TraceWarning( message.ToString() );
                        break;

                    case LogLevel.Error:
                    case LogLevel.Critical:
                        System.Diagnostics.Trace.TraceError( message.ToString() );
                        break;
                }
            }
        }
    }
}
