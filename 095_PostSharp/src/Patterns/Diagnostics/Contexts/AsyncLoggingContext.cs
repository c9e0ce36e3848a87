using PostSharp.Patterns.Diagnostics.Backend;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    public abstract class AsyncLoggingContext : SuspendableLoggingContext
    {
        internal AsyncLoggingContext( LoggingBackend backend, LoggingContextKind kind )
            : base(backend, kind)
        {

        }

        /// <summary>
        /// Gets a value indicating whether the invocation may involve asynchronous execution.
        /// </summary>
        public sealed override bool IsAsync => true;
    }
}
