/*
 * Abstract event binding whose three operations take the instance by reference plus an
 * aspect-arguments object. The explicit IEventBinding members forward to them with null for that
 * object, so callers through the interface reach the same generated code.
 */
using System;
using System.Diagnostics;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Base of the binding classes that the weaver generates for intercepted events.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public abstract class EventBinding : IEventBinding
    {
        public abstract void AddHandler( ref object instance, Delegate handler, object aspectArgs );

        public abstract void RemoveHandler( ref object instance, Delegate handler, object aspectArgs );

        public abstract object InvokeHandler( ref object instance, Delegate handler, Arguments arguments, object aspectArgs );

        /// <summary>
        /// The instance is passed on by reference, so a binding that assigns it updates the
        /// caller's variable too.
        /// </summary>
        void IEventBinding.AddHandler( ref object instance, Delegate handler ) => this.AddHandler( ref instance, handler, null );

        void IEventBinding.RemoveHandler( ref object instance, Delegate handler ) => this.RemoveHandler( ref instance, handler, null );

        object IEventBinding.InvokeHandler( ref object instance, Delegate handler, Arguments arguments )
            => this.InvokeHandler( ref instance, handler, arguments, null );
    }
}
