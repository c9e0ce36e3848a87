using System.Diagnostics;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    /// <summary>
    /// Builds a log entry whose was parameters captured as <see cref="string"/>, and which
    /// must eventually be emitted to the <see cref="TraceLoggingBackend"/>.
    /// </summary>
    public class TraceLogRecordBuilder : TextLogRecordBuilder
    {
        private static readonly object traceLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="TraceLogRecordBuilder"/> class.
        /// </summary>
        /// <param name="backend">The <see cref="TraceLoggingBackend"/>.</param>
        public TraceLogRecordBuilder( TraceLoggingBackend backend ) : base( backend )
        {
        }

        /// <inheritdoc />
        protected override void EmitRecord()
        {
            this.EmitRecord( true );
        }

        /// <inheritdoc />
        protected override void Write( UnsafeString message )
        {
            lock ( traceLock )
            {
                // We always set the indent level, because there may be not match between Write and EmitRecord.
                System.Diagnostics.Trace.IndentLevel = ThreadContext.IndentLevel;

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
