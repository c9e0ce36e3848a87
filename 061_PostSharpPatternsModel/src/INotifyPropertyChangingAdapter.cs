/*
 * Declares a contract for checking an object for support and attaching or detaching a
 * string-receiving handler on it.
 */
using System;

namespace PostSharp.Patterns.Model
{
    public interface INotifyPropertyChangingAdapter
    {
        bool IsImplemented( object instance );

        Delegate AddHandler( object instance, Action<string> handler );

        void RemoveHandler( object instance, Delegate handler );
    }
}
