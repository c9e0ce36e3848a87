using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Implementation of the standard .NET <see cref="SynchronizationContext"/>
    /// class that delegates to PostSharp dispatchers.
    /// </summary>
    internal sealed class DispatcherSynchronizationContext : SynchronizationContext
    {
        /// <summary>
        /// GetDispatcherForCurrentContext recognizes this type and returns this dispatcher
        /// directly.
        /// </summary>
        private readonly IDispatcher dispatcher;

        /// <summary>
        /// Initializes a new <see cref="DispatcherSynchronizationContext"/>.
        /// </summary>
        /// <param name="dispatcher">The dispatcher to which this context delegates.</param>
        public DispatcherSynchronizationContext( IDispatcher dispatcher )
        {
            this.dispatcher = dispatcher;
        }
        
        /// <summary>
        /// Gets the <see cref="IDispatcher"/> to which this context delegates.
        /// </summary>
        public IDispatcher Dispatcher
        {

            get { return this.dispatcher; }
        }

        /// <summary>
        /// Dispatches an asynchronous message to a synchronization context.
        /// </summary>
        /// <param name="d">The <see cref="SendOrPostCallback"/> delegate to call.</param>
        /// <param name="state">The object passed to the delegate.</param>
        public override void Post( SendOrPostCallback d, object state )
        {
            // Maps to BeginInvoke, so Post returns without waiting for d to run.
            this.Dispatcher.BeginInvoke( d, state );
        }

        /// <summary>
        /// Dispatches a synchronous message to a synchronization context.
        /// </summary>
        /// <param name="d">The <see cref="SendOrPostCallback"/> delegate to call.</param>
        /// <param name="state">The object passed to the delegate.</param>
        /// <remarks>
        /// Deviations from standard .NET behavior: the current synchronization context
        /// is not changed, because it is not useful. 
        /// </remarks>
        public override void Send( SendOrPostCallback d, object state )
        {
            // If the current thread already has access, d runs inline on the caller's stack. Its
            // exceptions then reach the caller directly, and SynchronizationContext.Current is
            // left as it is.
            if (this.Dispatcher.CheckAccess())
            {
                // Skip the dispatcher for performance reasons.
                d( state );
            }
            else
            {
                // Otherwise the call is marshalled to the dispatcher and Send still waits for it.
                this.Dispatcher.Invoke( d, state );
            }
        }
    }
}
