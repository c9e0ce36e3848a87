using PostSharp.Patterns.Diagnostics.Backend;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Represents the logging context of the execution of an iterator.
    /// </summary>
    public class IteratorLoggingContext : SuspendableLoggingContext
    {
        public IteratorLoggingContext( LoggingBackend backend )
            : base(backend, LoggingContextKind.Iterator)
        {
        }

        public System.Collections.IEnumerator Iterator { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the invocation may involve asynchronous execution.
        /// </summary>
        public sealed override bool IsAsync => false;

        public virtual void Open(System.Collections.IEnumerator iterator, ref LogMemberInfo memberInfo )
        {
            this.Open( memberInfo.Source, memberInfo.ThreadContext, null );
            this.Iterator = iterator;
            this.MemberName = memberInfo.MemberName;

            this.GenerateId( false );
        }
    }
}
