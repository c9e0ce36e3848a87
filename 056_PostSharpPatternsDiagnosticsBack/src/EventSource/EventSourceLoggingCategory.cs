using System;
using System.Diagnostics.Tracing;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    /// <summary>
    /// Implementation of <see cref="PostSharp.Patterns.Diagnostics.LoggingCategory"/>
    /// for the <see cref="PostSharp.Patterns.Diagnostics.Backends.EventSource"/> logging backend.
    /// </summary>
    public class EventSourceLoggingCategory : LoggingCategory
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EventSourceLoggingCategory"/> class.
        /// </summary>
        /// <param name="parent">Parent node, or <c>null</c> for the root node.</param>
        /// <param name="role">Role corresponding to the new node.</param>
        /// <param name="type">Source type.</param>
        public EventSourceLoggingCategory(LoggingCategoryNamespace parent, string role, Type type) : base(parent, role, type)
        {
        }

        /// <inheritdoc />
        protected override bool IsBackendEnabled( LogLevel level )
        {
            var eventLevel = GetEventLevel( level );
            return ((EventSourceLoggingBackend) this.Backend).EventSource.IsEnabled( eventLevel );
        }

        private static EventLevel GetEventLevel( LogLevel level )
        {
            switch ( level )
            {
                case LogLevel.Debug:
                case LogLevel.Trace:
                    return EventLevel.Verbose;

                case LogLevel.Info:
                    return EventLevel.Informational;

                case LogLevel.Warning:
                    return EventLevel.Warning;

                case LogLevel.Error:
                    return EventLevel.Error;

                case LogLevel.Critical:
                    return EventLevel.Critical;
            }

            throw new ArgumentOutOfRangeException();
        }
    }
}
