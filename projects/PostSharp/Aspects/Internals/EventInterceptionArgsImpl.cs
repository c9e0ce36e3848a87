/*
 * Carries one event operation through an aspect. The Proceed methods use the handler given at
 * construction, and the other methods take any handler. Each one copies Instance into a local,
 * passes it by reference to TypedBinding with this object as the aspect arguments, and then copies
 * it back.
 */
using System;
using System.Diagnostics;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// <see cref="EventInterceptionArgs"/> that woven code creates; it sets <see cref="TypedBinding"/> to the
    /// generated binding.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class EventInterceptionArgsImpl : EventInterceptionArgs
    {
        /// <summary>
        /// Stays null until woven code assigns it, and Binding returns it as it is.
        /// </summary>
        public EventBinding TypedBinding;

        public EventInterceptionArgsImpl( object instance, Arguments arguments, Delegate handler )
            : base( instance, arguments, handler )
        {
        }

        public override IEventBinding Binding => this.TypedBinding;

        public override void ProceedAddHandler() => this.AddHandler( this.Handler );

        public override void ProceedRemoveHandler() => this.RemoveHandler( this.Handler );

        public override void ProceedInvokeHandler()
        {
            // The handler's result is stored in ReturnValue, whereas InvokeHandler only returns it
            // to its caller.
            this.ReturnValue = this.InvokeHandler( this.Handler, this.Arguments );
        }

        public override void AddHandler( Delegate handler )
        {
            // A property can't be passed by ref, hence the local; writing it back keeps Instance
            // equal to whatever the binding left in it.
            object instance = this.Instance;
            this.TypedBinding.AddHandler( ref instance, handler, this );
            this.Instance = instance;
        }

        public override void RemoveHandler( Delegate handler )
        {
            object instance = this.Instance;
            this.TypedBinding.RemoveHandler( ref instance, handler, this );
            this.Instance = instance;
        }

        public override object InvokeHandler( Delegate handler, Arguments arguments )
        {
            object instance = this.Instance;
            object returnValue = this.TypedBinding.InvokeHandler( ref instance, handler, arguments, this );
            this.Instance = instance;
            return returnValue;
        }
    }
}
