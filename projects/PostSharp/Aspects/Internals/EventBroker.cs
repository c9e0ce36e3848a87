using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Base of the broker that the weaver adds to a type for each intercepted event (a nested class deriving from it,
    /// held in a field of the instance, or a static field): the event's woven <c>add</c> and <c>remove</c> accessors
    /// call <see cref="AddHandler"/> and <see cref="RemoveHandler"/>, and each handler gets an
    /// <see cref="EventInterceptor"/> whose delegate, not the handler itself, is subscribed to the event, so that
    /// invoking the event goes through the aspect.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public abstract class SafeEventBroker
    {
        private readonly List<EventInterceptor> interceptors = new List<EventInterceptor>();

        protected SafeEventBroker( object instance )
        {
            this.Instance = instance;
        }

        /// <summary>
        /// Gets the object whose event the broker serves (<c>null</c> for a static event).
        /// </summary>
        public object Instance { get; }

        /// <summary>
        /// Creates the interceptor of <paramref name="handler"/> (implemented by the woven broker).
        /// </summary>
        protected abstract EventInterceptor CreateInterceptor( Delegate handler );

        /// <summary>
        /// Subscribes <paramref name="handler"/> to the event through a new interceptor.
        /// </summary>
        public void AddHandler( Delegate handler )
        {
            if ( handler == null )
            {
                return;
            }

            EventInterceptor interceptor = this.CreateInterceptor( handler );

            lock ( this.interceptors )
            {
                this.interceptors.Add( interceptor );
            }

            interceptor.Subscribe();
        }

        /// <summary>
        /// Unsubscribes the interceptor of <paramref name="handler"/> (the last one added, as removing a handler from
        /// an event removes its last occurrence); does nothing when the handler was not added.
        /// </summary>
        public void RemoveHandler( Delegate handler )
        {
            if ( handler == null )
            {
                return;
            }

            EventInterceptor interceptor = null;

            lock ( this.interceptors )
            {
                for ( int i = this.interceptors.Count - 1; i >= 0; i-- )
                {
                    if ( Equals( this.interceptors[i].Handler, handler ) )
                    {
                        interceptor = this.interceptors[i];
                        this.interceptors.RemoveAt( i );
                        break;
                    }
                }
            }

            interceptor?.Unsubscribe();
        }
    }

    /// <summary>
    /// Base of the interceptor that the weaver creates for each handler of an intercepted event (a nested class
    /// deriving from it): its <c>Subscribe</c> and <c>Unsubscribe</c> run the event's original accessors with a delegate
    /// to its <c>Intercept</c> method, which passes each invocation of the event to the aspect with
    /// <see cref="Handler"/>.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public abstract class EventInterceptor
    {
        protected EventInterceptor( object instance, Delegate handler )
        {
            this.Instance = instance;
            this.Handler = handler;
        }

        /// <summary>
        /// Gets the object whose event is intercepted (<c>null</c> for a static event).
        /// </summary>
        public object Instance { get; }

        /// <summary>
        /// Gets the handler that was added to the event.
        /// </summary>
        public Delegate Handler { get; }

        /// <summary>
        /// Adds the interceptor's delegate to the event (the event's original <c>add</c> accessor, woven in).
        /// </summary>
        protected internal virtual void Subscribe()
        {
        }

        /// <summary>
        /// Removes the interceptor's delegate from the event (the event's original <c>remove</c> accessor, woven in).
        /// </summary>
        protected internal virtual void Unsubscribe()
        {
        }
    }
}
