using System.Threading.Tasks;
using PostSharp.Aspects;
using System.Reflection;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Represents a logging context related to an instrumented asynchronous method (<see cref="LogMethodKind.AsyncMethod"/>).
    /// </summary>
    public class AsyncMethodLoggingContext : AsyncLoggingContext
    {
        private Task task;

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncMethodLoggingContext"/> class.
        /// </summary>
        public AsyncMethodLoggingContext( LoggingBackend backend ) : base(backend, LoggingContextKind.AsyncMethod)
        {
        }

        /// <summary>
        /// Implements the <see cref="Aspects.LogAttribute"/> aspect on an asynchronous method or delegate.
        /// </summary>
        /// <param name="asyncCallId">An instance of the <see cref="AsyncCallId"/> structure.</param>
        /// <param name="memberInfo">A structure containing caller information, such as method name, source type name, and method arguments.</param>
        public virtual void Open(AsyncCallId asyncCallId, ref LogMemberInfo memberInfo)
        {
            this.Open(memberInfo.Source, memberInfo.ThreadContext, null );
            this.AsyncCallId = asyncCallId;
            this.MemberName = memberInfo.MemberName;
            this.GenerateId(false);
        }

        /// <summary>
        /// Sets the <see cref="AwaitedTask"/> property.
        /// </summary>
        /// <param name="awaitedTask">The value of the <see cref="AwaitedTask"/> property.</param>
        /// <param name="awaitedMethod">The method that the <see cref="AwaitedTask" /> is part of.</param>
        public void SetAwaitedTask( Task awaitedTask, MethodBase awaitedMethod )
        {
            this.AwaitedTask = awaitedTask;
            this.AwaitedMethod = awaitedMethod;
        }

        /// <summary>
        /// Gets or sets the instance that represents the method invocation as a <see cref="Task">Task</see>.
        /// </summary>
        public Task Task
        {
            get { return this.task; }
            set
            {
                if (!ReferenceEquals(this.task, value))
                {
                    this.task = value;
                    this.Backend.MapTaskToContext(this.task, this);
                }
            }
        }

        /// <summary>
        /// Gets an instance of the <see cref="AsyncCallId"/> structure.
        /// </summary>
        public AsyncCallId AsyncCallId { get; private set; }

        /// <summary>
        /// Gets the <see cref="Task"/> instance being awaited, if any.
        /// </summary>
        public Task AwaitedTask { get; private set; }

        /// <summary>
        /// If the <see cref="AwaitedTask"/> property is not <c>null</c>, the method that the <see cref="AwaitedTask" /> is part of; otherwise <c>null</c>.
        /// </summary>
        public MethodBase AwaitedMethod { get; private set; }
    }
}
