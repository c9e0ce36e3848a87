using System;
using PostSharp.Aspects;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Tells the logging library which async method call runs on the current thread and when it is suspended at an
    /// await and resumed, so that custom activities opened in it follow it (<see cref="LoggingBackend"/> subscribes to
    /// the events while such activities are open). The instrumentation that reports these calls is woven code that no
    /// part holds: until it runs, <see cref="CurrentTask"/> is the null identifier and the events are not raised.
    /// </summary>
    internal static class AwaitInstrumentationServices
    {
        [ThreadStatic]
        private static AsyncCallId currentTask;

        /// <summary>
        /// Gets the identifier of the async method call running on the current thread.
        /// </summary>
        public static AsyncCallId CurrentTask => currentTask;

        /// <summary>
        /// Raised when an async method call is suspended at an await.
        /// </summary>
        public static event Action<AsyncCallId> AsyncMethodSuspended;

        /// <summary>
        /// Raised when an async method call resumes after an await.
        /// </summary>
        public static event Action<AsyncCallId> AsyncMethodResumed;
    }
}
