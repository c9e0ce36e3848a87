using System;
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Represents a logging context that cannot be suspended.
    /// </summary>
    public class EphemeralLoggingContext : LoggingContext
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EphemeralLoggingContext"/> class.
        /// </summary>
        /// <param name="backend">The backend to which this context belongs.</param>
        /// <param name="threadContext">The logging context of the current thread.</param>
        public EphemeralLoggingContext(LoggingBackend backend, ThreadLoggingContext threadContext)
            : base(backend, LoggingContextKind.Ephemeral)
        {
            this.ThreadContext = threadContext;
        }

        /// <summary>
        /// Opens the context.
        /// </summary>
        /// <param name="parent">The parent context.</param>
        /// <param name="typeSource">Information about the declaring type of the method entering this logging context.</param>
        public virtual void Open( LoggingContext parent, LoggingTypeSource typeSource )
        {
            this.IndentLevel = parent.IndentLevel;
            this.Source = typeSource;
            this.ParentContext = parent;
            this.ActivationContext = parent;
            this.Recycle();
            this.GenerateId(false);
        }

        /// <inheritdoc />
        public sealed override bool IsAsync => false;

        /// <inheritdoc />
        protected override void Dispose( bool disposing )
        {
            base.Dispose(disposing);
        }

        /// <inheritdoc />
        public override ThreadLoggingContext ThreadContext { get; }
    }
}
