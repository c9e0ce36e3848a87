using System;
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    /// Implementation of <see cref="PostSharp.Patterns.Diagnostics.LoggingCategory"/>
    /// for the <see cref="PostSharp.Patterns.Diagnostics.Backends.TraceSource"/> logging backend.
    /// </summary>
    public class TraceSourceLoggingCategory : LoggingCategory
    {
        internal readonly System.Diagnostics.TraceSource TraceSource;

        /// <summary>
        /// Initializes a new instance of the <see cref="TraceSourceLoggingCategory"/> class.
        /// </summary>
        /// <param name="parent">Parent node, or <c>null</c> for the root node.</param>
        /// <param name="role">Role corresponding to the new node.</param>
        /// <param name="type">Source type.</param>
        /// <param name="formattingOptions">Options providing the trace source of the category.</param>
        public TraceSourceLoggingCategory(LoggingCategoryNamespace parent, string role, Type type, TraceSourceFormattingOptions formattingOptions ) : base(parent, role, type)
        {
            this.TraceSource = formattingOptions.GetTraceSource( this );

        }

        /// <inheritdoc />
        protected override bool IsBackendEnabled(LogLevel level)
        {
            return this.TraceSource.Switch.ShouldTrace(GetEventType(level));
        }

        internal static TraceEventType GetEventType(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.None:
                    return (TraceEventType) 0;

                case LogLevel.Debug:
                case LogLevel.Trace:
                    return TraceEventType.Verbose;

                case LogLevel.Info:
                    return TraceEventType.Information;

                case LogLevel.Warning:
                    return TraceEventType.Warning;

                case LogLevel.Error:
                    return TraceEventType.Error;

                case LogLevel.Critical:
                    return TraceEventType.Critical;

                default:
                    return (TraceEventType) 0;
            }
        }

    }
}
