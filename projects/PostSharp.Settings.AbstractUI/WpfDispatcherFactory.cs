using System;
using System.Threading;
using System.Windows.Threading;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Gives the WPF dispatchers as <see cref="IDispatcher"/>. Declared in no part (the threading library here holds no
    /// WPF code); written from its caller, the settings UI hooks of 119, and kept with them.
    /// </summary>
    public static class WpfDispatcherFactory
    {
        /// <summary>The dispatcher of the current thread, or <c>null</c> when the thread has none.</summary>
        public static IDispatcher TryGetWpfDispatcher()
        {
            Dispatcher dispatcher = Dispatcher.FromThread( Thread.CurrentThread );
            return dispatcher == null ? null : GetDispatcher( dispatcher );
        }

        public static IDispatcher GetDispatcher( Dispatcher dispatcher ) => new WpfDispatcher( dispatcher );

        private sealed class WpfDispatcher : IDispatcher
        {
            private readonly Dispatcher dispatcher;

            public WpfDispatcher( Dispatcher dispatcher )
            {
                this.dispatcher = dispatcher;
                this.SynchronizationContext = new DispatcherSynchronizationContext( dispatcher );
            }

            public bool CheckAccess() => this.dispatcher.CheckAccess();

            public void Invoke( SendOrPostCallback action, object state ) => this.dispatcher.Invoke( action, state );

            public void BeginInvoke( SendOrPostCallback action, object state ) => this.dispatcher.BeginInvoke( action, state );

            public bool IsInvokeSupported => true;

            public SynchronizationContext SynchronizationContext { get; }
        }
    }
}
