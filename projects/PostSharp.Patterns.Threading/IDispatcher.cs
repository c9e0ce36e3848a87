using System.Threading;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Runs work in a given context (a thread, a queue). <see cref="Invoke"/> and <see cref="BeginInvoke"/> take the
    /// same callback and state as <see cref="SynchronizationContext.Send"/> and <see cref="SynchronizationContext.Post"/>.
    /// </summary>
    public interface IDispatcher
    {
        /// <summary>
        /// Determines whether the current thread runs in the dispatcher's context.
        /// </summary>
        bool CheckAccess();

        /// <summary>
        /// Runs an action in the dispatcher's context and waits for it to complete.
        /// </summary>
        void Invoke( SendOrPostCallback action, object state );

        /// <summary>
        /// Queues an action to the dispatcher's context without waiting.
        /// </summary>
        void BeginInvoke( SendOrPostCallback action, object state );

        /// <summary>
        /// Gets a value indicating whether <see cref="Invoke"/> is supported.
        /// </summary>
        bool IsInvokeSupported { get; }

        /// <summary>
        /// Gets a <see cref="System.Threading.SynchronizationContext"/> that posts to the dispatcher.
        /// </summary>
        SynchronizationContext SynchronizationContext { get; }
    }

    /// <summary>
    /// An object bound to an <see cref="IDispatcher"/>.
    /// </summary>
    public interface IDispatcherObject
    {
        /// <summary>
        /// Gets the dispatcher of the object.
        /// </summary>
        IDispatcher Dispatcher { get; }
    }
}
