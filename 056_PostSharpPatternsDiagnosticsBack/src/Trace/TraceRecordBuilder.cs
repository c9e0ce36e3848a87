using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    /// <summary>
    /// A specialized <see cref="PostSharp.Patterns.Diagnostics.RecordBuilder"/>
    /// for the <see cref="System.Diagnostics.Trace"/> logging back-end.
    /// </summary>
    public class TraceRecordBuilder : TextRecordBuilder
    {
        private static readonly object traceLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="TraceRecordBuilder"/> class.
        /// </summary>
        /// <param name="backend"></param>
        public TraceRecordBuilder(TraceLoggingBackend backend) : base( backend )
        {
        }
        

        /// <summary>
        /// Emits the actual message.
        /// </summary>
        protected override void EmitRecord()
        {
            this.EmitRecord( true );
        }

        /// <summary>
        /// Called by <see cref="PostSharp.Patterns.Diagnostics.TextRecordBuilder.EmitRecord" /> to
        /// make the final output.
        /// </summary>
        /// <param name="message">Message.</param>
        protected override void Write( UnsafeString message )
        {
            lock ( traceLock )
            {
                System.Diagnostics.Trace.IndentLevel = this.ThreadContext.IndentLevel;

                switch ( this.Level )
                {
                    default:
                        return;

                    case LogLevel.Debug:
                    case LogLevel.Trace:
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
