/*
 * Sends traces that reach this listener into PostSharp logging, picking the log source by the
 * trace source's name and the level through the base class's ConvertLevel.
 */
using System.Diagnostics;
using PostSharp.Patterns.Diagnostics.Backends.Trace;
using PostSharp.Patterns.Diagnostics.Custom.Messages;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    ///     Redirects traces from <see cref="System.Diagnostics.TraceSource"/> objects to the PostSharp Logging Framework.
    /// </summary>
    public class TraceSourceCollectingTraceListener : BaseCollectingTraceListener
    {
        /// <inheritdoc />
        protected override void TraceCore(string eventSource, TraceEventType eventType, string text)
        {
            // The log source comes from eventSource on each call. Write, WriteLine and Fail arrive
            // here under the base class's fixed source name.
            LogSource.Get(eventSource).WithLevel(this.ConvertLevel(eventType))
                .Write(FormattedMessageBuilder.Formatted(text));
        }

        /// <inheritdoc />
        protected override void TraceCore(string eventSource, TraceEventType eventType, string format, object[] data)
        {
            // Format and arguments stay separate for FormattedMessageBuilder. The base passes an
            // empty array when args is null.
            LogSource.Get(eventSource).WithLevel(this.ConvertLevel(eventType)).Write(
                FormattedMessageBuilder.Formatted(format, data));
        }
    }
}
