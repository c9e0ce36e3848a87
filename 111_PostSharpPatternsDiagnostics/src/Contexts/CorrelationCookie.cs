using System.Linq;
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Represents a value used for correlation between logging contexts.
    /// </summary>
    public readonly struct CorrelationCookie
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CorrelationCookie"/> struct.
        /// </summary>
        /// <param name="parentContext">The context from which the correlation is to be derived.</param>
        public CorrelationCookie( ILoggingContext parentContext )
        {
            this.ParentContext = parentContext;
        }

        /// <summary>
        /// Gets the <see cref="ILoggingContext"/> containing the context from which the correlation is to be derived.
        /// </summary>
        public ILoggingContext ParentContext { get; }

        /// <summary>
        /// Gets a null value of the correlation cookie.
        /// </summary>
        public static CorrelationCookie Null { get; } = default;
    }
}
