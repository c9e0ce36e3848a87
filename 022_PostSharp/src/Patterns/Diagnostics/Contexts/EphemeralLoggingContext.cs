using PostSharp.Patterns.Diagnostics.Backends.Configuration;
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// A logging context for short-lived operations, typically to log a single <see cref="LogRecord"/>.
    /// </summary>
    public class EphemeralLoggingContext : LoggingContext
    {
        /// <summary>
        /// Initializes a new <see cref="EphemeralLoggingContext"/>.
        /// </summary>
        /// <param name="backend">The <see cref="LoggingBackend"/>.</param>
        /// <param name="threadContext">The <see cref="ThreadLoggingContext"/>.</param>
        public EphemeralLoggingContext( LoggingBackend backend, ThreadLoggingContext threadContext )
            : base( backend, LoggingContextKind.Ephemeral )
        {
            this.ThreadContext = threadContext;
        }

        /// <summary>
        /// Opens the current context.
        /// </summary>
        /// <param name="parent">The parent context.</param>
        /// <param name="typeSource">The source type (class, assembly, etc.).</param>
        public virtual void Open( LoggingContext parent, LoggingTypeSource typeSource )
        {
            this.IndentLevel = parent.IndentLevel;
            this.Source = typeSource;
            this.ParentContext = parent;
            this.ActivationContext = parent;
            this.Recycle();
            ThreadLoggingContext threadContext = this.ThreadContext;
            LogEventData none = default;
            this.Open( typeSource, ref threadContext, in none );
            this.GenerateId( false );
            this.PushExecutionContextData();
        }

        /// <summary>
        /// Gets a value indicating whether this context is async (can be suspended and resumed).
        /// </summary>
        public sealed override bool IsAsync => false;

        /// <summary>
        /// Releases all the resources held by the current context.
        /// </summary>
        /// <param name="disposing">False when the object is being destructed by the garbage collector, true when it is being explicitly.</param>
        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
        }


        /// <summary>
        /// Gets thread logging state.
        /// </summary>
        public override ThreadLoggingContext ThreadContext { get; }
    }
}
