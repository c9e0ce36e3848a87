using System;
namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Represents the arguments of the <see cref="ThreadingServices.UnhandledDispatchException"/> and
    /// <see cref="ThreadingServices.UnhandledException"/> event.
    /// </summary>
    [Obsolete(@"Use ThreadingServices.UnhandledException.")]
    public sealed class ActorExceptionEventArgs : ThreadingUnhandledExceptionEventArgs
    {
        internal ActorExceptionEventArgs(Exception exception)
            : base(exception, ThreadingUnhandledExceptionSource.Dispatch)
        {
        }

        /// <summary>
        /// Gets the exception that was caused by a callback and was not handled.
        /// </summary>
        /// <value>
        /// Exception.
        /// </value>
        public new Exception Exception => base.Exception;

        /// <summary>
        /// Indicates that the exception was handled and should not be propagated.
        /// </summary>
        /// <value>
        /// Value indicating if the exception was handled.
        /// </value>
        public new bool IsHandled
        {
            get => base.IsHandled;
            set => base.IsHandled = value;
        }
    }
}
