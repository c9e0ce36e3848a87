using PostSharp.Patterns.Diagnostics.Backends;
using PostSharp.Patterns.Diagnostics.Backends.Null;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Describes a method called synchronously.
    /// </summary>
    /// <seealso cref="LoggingContext"/>
    public class SyncMethodLoggingContext : SyncLoggingContext
    {
        /// <summary>
        /// Initializes an new instance of the <see cref="SyncMethodLoggingContext"/> class.
        /// </summary>
        /// <param name="threadContext">Context of the current thread.</param>
        public SyncMethodLoggingContext( ThreadLoggingContext threadContext )
            : base(threadContext, LoggingContextKind.SyncMethod) { }

        /// <summary>
        /// Returns the current <see cref="SyncLoggingContext"/> back to the thread pool. 
        /// </summary>
        protected override void ReturnToPool()
        {
            this.ThreadContext.ReturnToPool( this );
        }

        /// <summary>
        /// Initializes the current <see cref="SyncMethodLoggingContext"/> that has been allocated from the pool.
        /// </summary>
        /// <param name="memberInfo">Describes the method represented by this <see cref="LoggingContext"/>.</param>
        public virtual void Open( ref LogMemberInfo memberInfo )
        {
            ThreadLoggingContext? currentThreadContext = memberInfo.ThreadContext;
            this.Open( memberInfo.Source, ref currentThreadContext, default );
            this.Source = memberInfo.Source;
            this.MemberName = memberInfo.MemberName;
            this.GenerateId( false );
            this.PushExecutionContextData();
        }
    }
}
