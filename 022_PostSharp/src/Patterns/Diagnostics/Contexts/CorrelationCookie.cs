using PostSharp.Patterns.Diagnostics.Backends;
using PostSharp.Reflection;
using PostSharp.Patterns.Contracts;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Correlation context, which has to be used as cookie in a call to <see
    /// cref="LoggingServices.ResumeCorrelation(CorrelationAttachmentOptions)"/>.
    /// </summary>
    public struct CorrelationCookie
    {
        
        /// <summary>
        /// Initializes a new instance of the <see cref="CorrelationCookie"/> structure.
        /// </summary>
        /// <param name="parentContext">Parent context.</param>
        public CorrelationCookie( ILoggingContext parentContext )
        {
            this.ParentContext = parentContext;
        }

        /// <summary>
        /// Gets the context that started the correlation operation (typically a outgoing HTTP request).
        /// </summary>
        public ILoggingContext ParentContext { get; }

        /// <summary>
        /// Instance of <see cref="CorrelationCookie"/> that means no parent.
        /// </summary>
        public static CorrelationCookie Null => new CorrelationCookie();
    }
}
