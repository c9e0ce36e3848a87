#region Using directives

using System.Collections.Generic;
using PostSharp.Patterns.Diagnostics.Backends.Serilog;
using PostSharp.Patterns.Diagnostics.Formatting;
using PostSharp.Patterns.Diagnostics.General;
using PostSharp.Patterns.Diagnostics.Threading;

#endregion

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    /// <summary>
    /// Implementation of the <see cref="ISerilogLoggingContext"/> interface for custom activities.
    /// </summary>
    public class CustomActivitySerilogContext : CustomActivityLoggingContext,
                                                 ISerilogLoggingContext
    {
        /// <summary>
        /// Gets the list of description arguments.
        /// </summary>
        public List<object> DescriptionArguments { get; } = new List<object>();

        /// <summary>
        /// Initializes a new <see cref="CustomActivitySerilogContext"/>.
        /// </summary>
        /// <param name="parentContext">Context for a parent activity or activity bundle.</param>
        /// <param name="category">Category, can be null.</param>
        /// <param name="isParallel"><c>true</c> if this is a concurrent activity.</param>
        public CustomActivitySerilogContext(LoggingContext parentContext, LoggingCategory category, bool isParallel) :
            base(
                parentContext, category, isParallel)
        {
        }
    }
}
