#if TRACE
using System.Collections.Generic;
using System.Diagnostics;
using PostSharp.Patterns.Diagnostics.Custom.Messages;
using PostSharp.Patterns.Utilities;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    public class TraceCollectingTraceListener : BaseCollectingTraceListener
    {
        private readonly LogSource logSource;

        public TraceCollectingTraceListener()
        {
            LoggingServices.Initialize();

            logSource = LogSource.Get();
        }

        public static List<TraceListener> RedirectLoggingToPostSharp()
        {
            var builder = new List<TraceListener>();
            foreach (TraceListener listener in System.Diagnostics.Trace.Listeners)
            {
                builder.Add(listener);
            }

            System.Diagnostics.Trace.Listeners.Clear();
            System.Diagnostics.Trace.Listeners.Add(new TraceCollectingTraceListener());

            return builder;
        }

        protected override void TraceCore(string eventSource, TraceEventType eventType, string text)
        {
            logSource.WithLevel(this.ConvertLevel(eventType)).Write(FormattedMessageBuilder.Formatted(text));
        }

        protected override void TraceCore(string eventSource, TraceEventType eventType, string format, object[] data)
        {
            logSource.WithLevel(this.ConvertLevel(eventType))
                .Write(FormattedMessageBuilder.Formatted(format, data));
        }
    }
}
#endif
