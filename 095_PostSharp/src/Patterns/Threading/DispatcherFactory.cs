using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows.Threading;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Gives access to an existing <see cref="IDispatcher"/> instance.
    /// </summary>
    public static class DispatcherFactory
    {
        /// <summary>
        /// Provides the <see cref="IDispatcher"/> corresponding to the
        /// current thread context, as determined by its <see cref="SynchronizationContext"/>.
        /// </summary>
        /// <returns>An instance of <see cref="IDispatcher"/> corresponding to
        /// the current thread context. Returns <c>null</c> if the current
        /// thread context is not bound to a dispatcher.</returns>
        [SuppressMessage( "Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate" )]
        public static IDispatcher GetDispatcherForCurrentContext()
        {
            // The current context is per thread, so the result depends on the calling thread.
            SynchronizationContext synchronizationContext = SynchronizationContext.Current;

            if (synchronizationContext != null)
            {
                DispatcherSynchronizationContext dispatcherSynchronizationContext =
                  synchronizationContext as DispatcherSynchronizationContext;

                // This resolves to this library's class, not the WPF one, because types in the
                // enclosing namespace take precedence over using directives. A context built from
                // an IDispatcher hands back that same dispatcher.
                if (dispatcherSynchronizationContext != null)
                {
                    return dispatcherSynchronizationContext.Dispatcher;
                }

                // Any other context, including WPF's own DispatcherSynchronizationContext, is
                // handled here.
                return SynchronizationContextDispatcher.GetDispatcherForCurrentContext();
            }
            else
            {
                // With no synchronization context on this thread, only a WPF dispatcher lookup is
                // tried.
                return WpfDispatcherFactory.TryGetWpfDispatcher();
            }
        }

        /// <summary>
        /// Gets a <see cref="IDispatcher"/> corresponding to a 
        /// Windows <see cref="Dispatcher"/>.
        /// </summary>
        /// <returns>A <see cref="IDispatcher"/> that executes action on the 
        /// specified Windows <see cref="Dispatcher"/>, or null if <paramref name="dispatcher"/> is 
        /// not a Windows <see cref="Dispatcher"/>.</returns>
        public static IDispatcher GetDispatcherForWindowsDispatcher( object dispatcher )
        {
            if (dispatcher == null)
            {
                throw new ArgumentNullException( "dispatcher" );
            }

            // An object that is not a WPF Dispatcher yields null rather than an exception. Only a
            // null argument throws.
            Dispatcher windowsDispatcher = dispatcher as Dispatcher;

            if (windowsDispatcher == null)
            {
                return null;
            }
            else
            {
                return WpfDispatcherFactory.GetDispatcher( windowsDispatcher );
            }
        }

        /// <summary>
        /// Gets a <see cref="IDispatcher"/> corresponding to the 
        /// specified <see cref="SynchronizationContext"/>.
        /// </summary>
        /// <param name="synchronizationContext">A <see cref="SynchronizationContext"/>.</param>
        public static IDispatcher GetDispatcherForSynchronizationContext( SynchronizationContext synchronizationContext )
        {
            if (synchronizationContext == null)
            {
                throw new ArgumentNullException( "synchronizationContext" );
            }

            return SynchronizationContextDispatcher.GetDispatcher( synchronizationContext );
        }
    }
}
