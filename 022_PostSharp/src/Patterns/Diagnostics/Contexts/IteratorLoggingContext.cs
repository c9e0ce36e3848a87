using PostSharp.Patterns.Diagnostics.Backends.Configuration;
using System.Collections;
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// A logging context for iterator methods.
    /// </summary>
    public class IteratorLoggingContext : SuspendableLoggingContext
    {
        /// <summary>
        /// Initializes a new <see cref="IteratorLoggingContext"/>.
        /// </summary>
        /// <param name="backend">The <see cref="LoggingBackend"/>.</param>
        public IteratorLoggingContext( LoggingBackend backend )
            : base( backend, LoggingContextKind.Iterator )
        {
        }

        /// <summary>
        /// Gets the iterator object.
        /// </summary>
        public IEnumerator Iterator { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the current context is async (can be suspended and resumed).
        /// </summary>
        public sealed override bool IsAsync => false;

        /// <summary>
        /// Opens the current context.
        /// </summary>
        /// <param name="iterator">The iterator object.</param>
        /// <param name="memberInfo">A <see cref="LogMemberInfo"/>.</param>
        public virtual void Open( IEnumerator iterator, ref LogMemberInfo memberInfo)
        {
            ThreadLoggingContext threadContext = memberInfo.ThreadContext;
            LoggingTypeSource typeSource = memberInfo.Source;
            LogEventData none = default;
            this.Open( typeSource, ref threadContext, in none );
            this.Iterator = iterator;
            this.MemberName = memberInfo.MemberName;

            this.GenerateId( false );
            this.PushExecutionContextData();
        }
    }
}
