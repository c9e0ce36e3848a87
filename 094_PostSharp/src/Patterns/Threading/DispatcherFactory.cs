using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows.Threading;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Gets a <see cref="IDispatcher"/>. Note that the <see cref="IDispatcher"/>
    /// is fundamentally different from WPF's, but extends it including more use cases.
    /// </summary>
    public static class DispatcherFactory
    {
        /// <summary>
        /// Returns a <see cref="IDispatcher"/> for the current context.
        /// </summary>
        [SuppressMessage( "Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate" )]
        public static IDispatcher GetDispatcherForCurrentContext()
        {
            // The order matters: a current SynchronizationContext is checked before any WPF
            // dispatcher attached to the thread.
            var synchronizationContext = SynchronizationContext.Current;

            if (synchronizationContext != null)
            {
                // Inside this namespace the name resolves to the library's own internal type, not
                // WPF's class of the same name. A WPF context does not match here and takes the
                // else branch.
                var sd = (synchronizationContext as DispatcherSynchronizationContext);

                // The wrapped IDispatcher is returned directly instead of being wrapped again.
                if (sd != null)
                {
                    // This is *our* dispatcher synchronization context.
                    return sd.Dispatcher;
                }
                else
                {
                    // Every other context, including WPF's own, goes through
                    // SynchronizationContextDispatcher.
                    return SynchronizationContextDispatcher.GetDispatcherForCurrentContext();
                }
            }
            else
            {
                // We are not running in a synchronization context. Try to see 
                // if the current thread has a dispatcher attached

                return WpfDispatcherFactory.TryGetWpfDispatcher();
            }
        }

        /// <summary>
        /// Gets the <see cref="IDispatcher"/> for a given WPF dispatcher.
        /// </summary>
        /// <param name="dispatcher">A WPF <see cref="System.Windows.Threading.Dispatcher"/>.</param>
        /// <returns>An <see cref="IDispatcher"/> or <c>null</c> if <paramref name="dispatcher"/> is not a WPF dispatcher.</returns>
        public static IDispatcher GetDispatcherForWindowsDispatcher( object dispatcher )
        {
            if ( dispatcher == null )
            {
                throw new ArgumentNullException( "dispatcher" );
            }

            // A null argument throws, but an object that is not a WPF Dispatcher returns null
            // instead.
            var dispatcherObject = dispatcher as Dispatcher;

            if ( dispatcherObject == null )
            {
                return null;
            }

            return WpfDispatcherFactory.GetDispatcher( dispatcherObject );
        }

        

        /// <summary>
        /// Gets the <see cref="IDispatcher"/> for a given .NET <see cref="SynchronizationContext"/>.
        /// </summary>
        public static IDispatcher GetDispatcherForSynchronizationContext( SynchronizationContext synchronizationContext )
        {
            if ( synchronizationContext == null )
            {
                throw new ArgumentNullException( "synchronizationContext" );
            }

            return SynchronizationContextDispatcher.GetDispatcher( synchronizationContext );
        }
    }
}
