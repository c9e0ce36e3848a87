#if TRACE
using System.Diagnostics;
using System.Globalization;
using System.Text;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Utilities;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    public abstract class BaseCollectingTraceListener : TraceListener
    {
        private const string lowLevelSourceName = "CollectedTracesSource";

        private readonly StringBuilder writeAndWriteLineBuffer = new StringBuilder();

        protected abstract void TraceCore(string eventSource, TraceEventType eventType, string text);

        protected abstract void TraceCore(string eventSource, TraceEventType eventType, string format,
            object[] data);

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            params object[] data)
        {
            TraceCore(source, eventType, string.Join(", ", data));
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            object data)
        {
            TraceCore(source, eventType, data?.ToString() ?? "");
        }

        protected LogLevel ConvertLevel(TraceEventType eventType)
        {
            switch (eventType)
            {
                case TraceEventType.Critical:
                    return LogLevel.Critical;
                case TraceEventType.Error:
                    return LogLevel.Error;
                case TraceEventType.Warning:
                    return LogLevel.Warning;
                case TraceEventType.Information:
                    return LogLevel.Info;
                case TraceEventType.Verbose:
                    return LogLevel.Trace;
                default:
                    return LogLevel.Debug;
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
            TraceCore(source, eventType, id.ToString(CultureInfo.InvariantCulture));
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            string message)
        {
            TraceCore(source, eventType, message);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            string format, params object[] args)
        {
            TraceCore(source, eventType, format, args ?? ArrayHelper.Empty<object>());
        }

        public override void Fail(string message, string detailMessage)
        {
            TraceCore(lowLevelSourceName, TraceEventType.Error,
                message + (detailMessage != null ? " " + detailMessage : ""));
        }

        public override void Write(string message)
        {
            lock (writeAndWriteLineBuffer)
            {
                this.writeAndWriteLineBuffer.Append(message);
            }
        }

        public override void WriteLine(string message)
        {
            lock (writeAndWriteLineBuffer)
            {
                this.writeAndWriteLineBuffer.Append(message);
                TraceCore(lowLevelSourceName, TraceEventType.Information,
                    writeAndWriteLineBuffer.ToString());
                this.writeAndWriteLineBuffer.Clear();
            }
        }
    }
}
#endif
