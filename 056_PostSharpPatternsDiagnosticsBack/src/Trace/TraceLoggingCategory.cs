using System;
using System.Diagnostics;
using PostSharp.Patterns.Diagnostics.Backends;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    /// <summary>
    /// Implementation of <see cref="PostSharp.Patterns.Diagnostics.LoggingCategory"/>
    /// for the <see cref="PostSharp.Patterns.Diagnostics.Backends.Trace"/> logging backend.
    /// </summary>
    public class TraceLoggingCategory : LoggingCategory
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TraceLoggingCategory"/> class.
        /// </summary>
        /// <param name="parent">Parent node, or <c>null</c> for the root node.</param>
        /// <param name="role">Role corresponding to the new node.</param>
        /// <param name="type">Source type.</param>
        public TraceLoggingCategory(LoggingCategoryNamespace parent, string role, Type type) : base(parent, role, type)
        {
        }

        /// <inheritdoc />
        protected override bool IsBackendEnabled(LogLevel level)
        {
            // We don't know if the trace listener is enabled.
            return true;
        }

    }
}
