using PostSharp.Patterns.Diagnostics.Backends;
using PostSharp.Patterns.Diagnostics.Backends.Configuration;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Base class for logging contexts that are activated asynchronously.
    /// </summary>
    public abstract class AsyncLoggingContext : SuspendableLoggingContext
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncLoggingContext"/> class.
        /// </summary>
        internal AsyncLoggingContext(LoggingBackend backend, LoggingContextKind kind)
            : base(backend, kind)
        {
        }

        public sealed override bool IsAsync => true;
        
        /// <summary>
        /// Generates an execution context data usable in the context of the current context.
        /// </summary>
        /// <returns>An execution context data.</returns>
        protected override LoggingExecutionContextData GetExecutionContextData(LoggingExecutionContextData current, bool requireNew)
        {
            var context = base.GetExecutionContextData(current, true);
            
            context.AsyncLoggingContext = this;

            return context;
        }
    }
}
