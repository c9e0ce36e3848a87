/*
 * A synchronous context tied at construction to one thread context; each Open copies the parent's
 * indent level, uses the parent as both parent and activation context, and then assigns a new id.
 */
using PostSharp.Patterns.Diagnostics.Backend;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    public class EphemeralLoggingContext : LoggingContext
    {
        public EphemeralLoggingContext(LoggingBackend backend, ThreadLoggingContext threadContext)
            : base( backend, LoggingContextKind.Ephemeral )
        {
            this.ThreadContext = threadContext;
        }

        public virtual void Open(LoggingContext parent, LoggingTypeSource typeSource )
        {
            this.IndentLevel = parent.IndentLevel;
            this.Source = typeSource;
            this.ParentContext = parent;
            this.ActivationContext = parent;

            // Throws if the instance was made sharable, and otherwise clears the disposed flag so
            // the instance can be used again.
            this.Recycle();
            this.GenerateId( false );
        }

        public sealed override bool IsAsync => false;

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
        }

        public override ThreadLoggingContext ThreadContext { get; }
    }
}
