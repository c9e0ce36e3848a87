/*
 * Adapts an IDispatcher to the SynchronizationContext API, so callbacks that are posted or sent
 * run through that dispatcher. DispatcherFactory recognizes this type and returns its dispatcher
 * directly.
 */
using System.Security.Permissions;
using System.Threading;

namespace PostSharp.Patterns.Threading
{
    internal sealed class DispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly IDispatcher dispatcher;

        public DispatcherSynchronizationContext(IDispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public IDispatcher Dispatcher
        {
            get { return this.dispatcher; }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            this.Dispatcher.BeginInvoke(d, state);
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            // Runs the callback inline when the calling thread already has access, which avoids an
            // extra trip through the dispatcher.
            if (this.Dispatcher.CheckAccess())
            {
                d(state);
            }
            else
            {
                this.Dispatcher.Invoke(d, state);
            }
        }
    }
}
