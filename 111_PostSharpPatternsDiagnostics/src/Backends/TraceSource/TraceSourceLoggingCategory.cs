/*
 * Binds each category to a TraceSource picked by the options delegate and maps log levels to
 * TraceEventType, so the source's switch decides which levels are enabled.
 */
using System;
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    /// Logging category of the <see cref="TraceSourceLoggingBackend"/>.
    /// </summary>
    public class TraceSourceLoggingCategory : LoggingCategory
    {
        internal readonly System.Diagnostics.TraceSource TraceSource;

        public TraceSourceLoggingCategory(LoggingCategoryNamespace parent, string role, Type type, TraceSourceFormattingOptions formattingOptions) : base(parent, role, type)
        {
            // Runs after the base constructor has set Role; the default delegate returns the
            // shared source named by that role, so categories with one role share one source.
            this.TraceSource = formattingOptions.GetTraceSource(this);
        }

        protected override bool IsBackendEnabled(LogLevel level)
            => this.TraceSource.Switch.ShouldTrace(GetEventType(level));

        internal static TraceEventType GetEventType(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.None:
                    return (TraceEventType)0;

                case LogLevel.Trace:
                // Trace and Debug both become Verbose, so a switch cannot enable one without the
                // other.
                case LogLevel.Debug:
                    return TraceEventType.Verbose;

                case LogLevel.Info:
                    return TraceEventType.Information;

                case LogLevel.Warning:
                    return TraceEventType.Warning;

                case LogLevel.Error:
                    return TraceEventType.Error;

                case LogLevel.Failure:
                    return TraceEventType.Critical;

                default:
                    return (TraceEventType)0;
            }
        }
    }
}
