/*
 * Routes trace messages through a replaceable static sink. Each TraceUtility call forwards to
 * Sink, which starts as a NullTraceSink that discards everything. Nothing appears until a caller
 * assigns a TraceSink, which writes to System.Diagnostics.Trace, or a subclass of it. Information
 * messages also pass a TraceInformationEnabled check, while errors and warnings do not.
 */
using System.Diagnostics;

namespace PostSharp.Settings
{
    public static class TraceUtility
    {
        /// <summary>
        /// Read again on every call, so a replacement takes effect for all later messages.
        /// </summary>
        public static TraceSink Sink;

        static TraceUtility()
        {
            Sink = new NullTraceSink();
            // Information tracing starts on, but shows nothing while the null sink is installed.
            TraceInformationEnabled = true;
        }

        public static void TraceError(string format, params object[] args)
        {
            Sink.TraceError(format, args);
        }

        public static void TraceWarning(string format, params object[] args)
        {
            Sink.TraceWarning(format, args);
        }

        public static void TraceInformation(string format, params object[] args)
        {
            if (TraceInformationEnabled)
            {
                Sink.TraceInformation(format, args);
            }
        }

        public static void TraceInformation(string message)
        {
            if (TraceInformationEnabled)
            {
                Sink.TraceInformation(message);
            }
        }

        public static bool TraceInformationEnabled { get; set; }
    }

    public class TraceSink
    {
        public virtual void TraceError(string format, params object[] args)
        {
            Trace.TraceError(format, args);
        }

        public virtual void TraceWarning(string format, params object[] args)
        {
            Trace.TraceWarning(format, args);
        }

        public virtual void TraceInformation(string format, params object[] args)
        {
            Trace.TraceInformation(format, args);
        }

        public virtual void TraceInformation(string message)
        {
            Trace.TraceInformation(message);
        }
    }

    /// <summary>
    /// Overrides every method with an empty body, so all messages are dropped.
    /// </summary>
    public class NullTraceSink : TraceSink
    {
        public override void TraceError(string format, params object[] args)
        {
        }

        public override void TraceWarning(string format, params object[] args)
        {
        }

        public override void TraceInformation(string format, params object[] args)
        {
        }

        public override void TraceInformation(string message)
        {
        }
    }
}
