using PostSharp.Patterns.Formatters;
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
  /// <summary>
  /// Log record builder of the <see cref="TraceLoggingBackend"/>.
  /// </summary>
  public class TraceRecordBuilder : TextRecordBuilder
  {

    public TraceRecordBuilder(TraceLoggingBackend backend) : base(backend)
    {
    }

        protected override void EmitRecord()
        {
            this.EmitRecord( true );
        }


        protected override void Write(UnsafeString message)
        {
          // .NET Trace is thread safe per call, but if a trace for a single log is split on multiple records
          // some other parallel trace messages from other threads may sneak in the middle of the first thread's message.
          // To avoid this, all traces synchronize on a dedicated static object.
           lock(traceLock) {
           
            System.Diagnostics.Trace.IndentLevel = ThreadContext.IndentLevel;
            switch (this.Level)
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
              case LogLevel.Failure:
                System.Diagnostics.Trace.TraceError( message.ToString() );
                break;
              default:
                break;
            }
          }
        }

        private static readonly object traceLock = new object();

    }
}
