using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Represents the cookie of an asynchronous (<c>async</c>) logging context
    /// that correlates all logs of all <see cref="AsyncLoggingContext" />s.
    /// </summary>
    /// <seealso cref="AsyncLoggingContext.CreateCorrelationCookie" />
    public struct CorrelationCookie
    {
        private readonly ILoggingContext parentContext;

        /// <summary>
        /// Initializes a new instance of the <see cref="CorrelationCookie"/> status.
        /// </summary>
        /// <param name="parentContext">Parent logging context.</param>
        public CorrelationCookie(ILoggingContext parentContext)
        {
            this.parentContext = parentContext;
        }
        
        /// <summary>
        /// Gets the parent logging context (<see cref="LoggingContext.ParentContext" /> property).
        /// </summary>
        public ILoggingContext ParentContext => this.parentContext;
        
        /// <summary>
        /// A <see cref="CorrelationCookie"/> that is null.
        /// </summary>
        public static CorrelationCookie Null => default(CorrelationCookie);
    }
}
