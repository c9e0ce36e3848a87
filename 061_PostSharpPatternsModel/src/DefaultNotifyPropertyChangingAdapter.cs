/*
 * Adapts any object implementing INotifyPropertyChanging by subscribing a wrapper that forwards
 * only the property name to the caller's handler. It is built with no next adapter.
 */
using System;
using System.ComponentModel;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Generic adapter for objects implementing <see cref="INotifyPropertyChanging"/>.
    /// </summary>
    internal sealed class DefaultNotifyPropertyChangingAdapter : NotifyPropertyChangingAdapter
    {
        public DefaultNotifyPropertyChangingAdapter() : base( null ) { }

        public override Delegate AddHandler( object instance, Action<string> handler )
        {
            if ( instance is INotifyPropertyChanging pc )
            {
                // The wrapper is what gets subscribed and returned, so RemoveHandler must receive
                // this exact delegate; it casts what it gets to PropertyChangingEventHandler
                // before unsubscribing.
                PropertyChangingEventHandler h = ( s, e ) => handler( e.PropertyName );
                pc.PropertyChanging += h;
                return h;
            }
            else
            {
                // Null tells the caller that nothing was subscribed.
                return null;
            }
        }

        public override bool RemoveHandler( object instance, Delegate handler )
        {
            if ( instance is INotifyPropertyChanging pc )
            {
                pc.PropertyChanging -= (PropertyChangingEventHandler) handler;
                return true;
            }
            else
            {
                return false;
            }
        }

        public override bool IsSupported( object instance )
        {
            return instance is INotifyPropertyChanging;
        }

        internal override bool IsInitialized => true;
    }
}
