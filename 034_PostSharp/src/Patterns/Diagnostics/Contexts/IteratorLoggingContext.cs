using System.Collections;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Represents a logging context related to an instrumented iterator (<see cref="LogMethodKind.Iterator"/>).
    /// </summary>
    public class IteratorLoggingContext : SuspendableLoggingContext
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IteratorLoggingContext"/> class.
        /// </summary>
        public IteratorLoggingContext( LoggingBackend backend ) : base (backend, LoggingContextKind.Iterator)
        {
        }

        /// <summary>
        /// Gets the iterator.
        /// </summary>
        public IEnumerator Iterator { get; private set; }

        /// <inheritdoc />
        public sealed override bool IsAsync => false;

        /// <summary>
        /// Implements the <see cref="Aspects.LogAttribute"/> aspect on an iterator.
        /// </summary>
        /// <param name="iterator">The iterator object.</param>
        /// <param name="memberInfo">A structure containing caller information, such as method name, source type name, and method arguments.</param>
        public virtual void Open( IEnumerator iterator, ref LogMemberInfo memberInfo )
        {
            this.Open(memberInfo.Source, memberInfo.ThreadContext, null);
            
            this.Iterator = iterator;
            this.MemberName = memberInfo.MemberName;
            this.GenerateId(false);
            
        }
    }
}
