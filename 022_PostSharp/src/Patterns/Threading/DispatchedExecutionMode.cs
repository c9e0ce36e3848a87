using System.Runtime.CompilerServices;
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Execution modes for methods with custom dispatching. To be used in conjunction
    /// with the <see cref="DispatchedAttribute"/>.
    /// </summary>
    /// <remarks>
    /// <para>The default value of this enumeration is <see cref="Blocking"/>.</para>
    /// <para>The threading behavior of each possible value has been very thoroughly engineered, but
    /// even then, it may require some time to understand. Some of them are intended to execute
    /// very precise task in very precise circumstances, such as <see cref="NonBlockingContextSwitch"/> .</para>
    /// </remarks>
    public enum DispatchedExecutionMode
    {
        /// <summary>
        /// Uses the first enabled value in the following precedence order:
        /// <see cref="Threading.DispatchedExecutionMode.Blocking"/>, <see cref="Threading.DispatchedExecutionMode.Blocking"/>,
        /// <see cref="Threading.DispatchedExecutionMode.NonBlocking"/>.
        /// </summary>
        Default = 0,

        /// <summary>
        /// The asynchronous method context switches to the dispatcher thread and performs the invocation
        /// in the dispatcher's thread. The asynchronous method waits for the completion
        /// of the asynchronous method or for the awaited task, and context-switches back to 
        /// the thread of the caller. The switch-back operation uses <see cref="System.Threading.SynchronizationContext.Post(SendOrPostCallback,object)"/>
        /// even if the caller thread is identical to the target thread. This execution mode is slower but
        /// more robust than <see cref="NonBlockingContextSwitch"/>.
        /// </summary>
        Blocking = 0,

        /// <summary>
        /// The asynchronous method context switches to the dispatcher thread and performs the invocation
        /// in the
        /// dispatcher's thread. The <i>first invocation</i> of the asynchronous method does not wait for the completion
        /// of the asynchronous method or for the awaited task. A continuation uses the current <see cref="System.Threading.SynchronizationContext"/>
        /// to context-switched back to the thread of the caller. This requires that a synchronization context
        /// is present when the method completes.
        /// </summary>
        NonBlocking = 1,

        /// <summary>
        /// The asynchronous method performs the invocation performed in the caller thread until 
        /// the first time it awaits on an unsafe awaiter, for instance <see cref="System.Runtime.CompilerServices.TaskAwaiter"/>.
        /// At this position, the current <see cref="System.Threading.SynchronizationContext"/>
        /// on the destination target is captured and used to context-switch back to the thread of the
        /// caller. A synchronization context must be present at the time of the invocation, otherwise
        /// the invocaton fails with an <see cref="InvalidMemberSemanticException"/>. This mode is highly performant,
        /// but requires an understanding of what effectively happens.
        /// </summary>
        NonBlockingContextSwitch = 2
    }
}
