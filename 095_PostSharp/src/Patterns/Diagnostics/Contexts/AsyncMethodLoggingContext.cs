using PostSharp.Patterns.Diagnostics.Backend;
using System.Reflection;
using System.Threading.Tasks;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Represents the logging context of the execution of an asynchronous method.
    /// Instances of the context are created at the beginning of the method.
    /// </summary>
    public class AsyncMethodLoggingContext : AsyncLoggingContext
    {
        private Task task;

        /// <summary>
        /// Context creator.
        /// </summary>
        public AsyncMethodLoggingContext( LoggingBackend backend )
            : base(backend, LoggingContextKind.AsyncMethod)
        {
        }

        /// <summary>
        /// Opens the context. This method needs to be called specifically for each
        /// execution of an aspected method (typically at the beginning of the method).
        /// </summary>
        /// <param name="asyncCallId">ID of the asynchronous operation.</param>
        /// <param name="memberInfo">Information about the method being opened.</param>
        /// <remarks>
        /// This method opens the context, stores the data already available and generates the identifier.
        /// </remarks>
        public virtual void Open(PostSharp.Aspects.AsyncCallId asyncCallId, ref LogMemberInfo memberInfo )
        {
            this.Open(memberInfo.Source, memberInfo.ThreadContext, null);
            this.AsyncCallId = asyncCallId;
            this.MemberName = memberInfo.MemberName;

            this.GenerateId( false );
        }

        /// <summary>
        /// Sets the awaited task and the method of which it is an invocation.
        /// Used when one <see cref="AsyncMethodLoggingContext"/> awaits another one.
        /// </summary>
        /// <param name="awaitedTask">Awaited task.</param>
        /// <param name="awaitedMethod">Method of which the awaited task is an invocation.</param>
        public void SetAwaitedTask( Task awaitedTask, MethodBase awaitedMethod )
        {
            this.AwaitedTask = awaitedTask;
            this.AwaitedMethod = awaitedMethod;
        }

        /// <summary>
        /// Gets or sets the <see cref="System.Threading.Tasks.Task"/> of the method execution.
        /// Setting a different task maps it to the current context in the backend.
        /// </summary>
        public System.Threading.Tasks.Task Task
        {
            get { return this.task; }
            set
            {
                if (this.task != value)
                {
                    this.task = value;
                    this.Backend.MapTaskToContext(this.task, this);
                }
            }
        }

        /// <summary>
        /// Gets the asynchronous call identifier of the context.
        /// </summary>
        public PostSharp.Aspects.AsyncCallId AsyncCallId { get; private set; }

        /// <summary>
        /// Gets the task being awaited.
        /// </summary>
        /// <value>The awaited task.</value>
        public Task AwaitedTask { get; private set; }

        /// <summary>
        /// Gets the method awaited by the current method.
        /// </summary>
        public MethodBase AwaitedMethod { get; private set; }
    }
}
