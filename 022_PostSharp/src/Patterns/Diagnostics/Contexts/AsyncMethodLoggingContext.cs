/*
 * Holds the logging state of one async method call. Open fills it from the call's member info and
 * async call id. A caller can then record the task being awaited and the method's own task.
 * Setting Task passes the task and this context to the backend's MapTaskToContext.
 */
using System.Reflection;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Patterns.Diagnostics.Backends;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Logging context for logging methods.
    /// </summary>
    public class AsyncMethodLoggingContext : AsyncLoggingContext
    {
        private Task task;


        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncMethodLoggingContext"/> class.
        /// </summary>
        public AsyncMethodLoggingContext(LoggingBackend backend)
            : base(backend, LoggingContextKind.AsyncMethod)
        {
        }

        /// <summary>
        /// Open the current context.
        /// </summary>
        public virtual void Open(AsyncCallId asyncCallId, ref LogMemberInfo memberInfo)
        {
            var threadContext = memberInfo.ThreadContext;
            // The thread context is passed by reference through a local, and the base Open runs
            // before any other field of this context is set.
            this.Open(memberInfo.Source, ref threadContext, default);
            this.AsyncCallId = asyncCallId;
            this.MemberName = memberInfo.MemberName;
            // GenerateId and the execution-context push run last, after the call id and member
            // name are assigned.
            this.GenerateId(  false );
            this.PushExecutionContextData();
        }


        /// <summary>
        /// Sets the awaited task.
        /// </summary>
        public void SetAwaitedTask(Task awaitedTask, MethodBase awaitedMethod)
        {
            // Both values are replaced together with no null check, so passing null clears them.
            this.AwaitedTask = awaitedTask;
            this.AwaitedMethod = awaitedMethod;
        }

        public Task Task
        {
            get => this.task;
            set
            {
                // The reference check means assigning the same task again does not call
                // MapTaskToContext a second time.
                if (!ReferenceEquals(this.task, value))
                {
                    this.task = value;
                    this.Backend.MapTaskToContext(this.task, this);
                }
            }
        }

        public AsyncCallId AsyncCallId { get; private set; }
        public Task AwaitedTask { get; private set; }
        public MethodBase AwaitedMethod { get; private set; }
    }
}
