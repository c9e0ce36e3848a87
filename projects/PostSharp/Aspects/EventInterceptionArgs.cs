using System;
using System.Diagnostics;
using System.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Arguments of the advices of <see cref="IEventInterceptionAspect"/>: the handler being added, removed or
    /// invoked, which the advice may pass on (<c>Proceed*</c>), change or drop.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public abstract class EventInterceptionArgs : AdviceArgs
    {
        [DebuggerHidden]
        internal EventInterceptionArgs( object instance, Arguments arguments, Delegate handler )
            : base( instance )
        {
            this.Arguments = arguments;
            this.Handler = handler;
        }

        /// <summary>
        /// Gets or sets the handler being added, removed or invoked.
        /// </summary>
        public Delegate Handler { [DebuggerHidden] get; [DebuggerHidden] set; }

        /// <summary>
        /// Gets or sets the arguments with which the handler is invoked (<c>null</c> when adding or removing).
        /// </summary>
        public Arguments Arguments { [DebuggerHidden] get; [DebuggerHidden] set; }

        /// <summary>
        /// Gets or sets the value returned by the handler invocation.
        /// </summary>
        public object ReturnValue { [DebuggerHidden] get; [DebuggerHidden] set; }

        public EventInfo Event { [DebuggerHidden] get; [Constraints.Internal, DebuggerHidden] set; }

        /// <summary>
        /// Gets the binding that adds, removes and invokes handlers of the underlying event.
        /// </summary>
        public abstract IEventBinding Binding { get; }

        public abstract void ProceedAddHandler();

        public abstract void ProceedRemoveHandler();

        /// <summary>
        /// Invokes <see cref="Handler"/> with <see cref="Arguments"/> and sets <see cref="ReturnValue"/>.
        /// </summary>
        public abstract void ProceedInvokeHandler();

        public abstract void AddHandler( Delegate handler );

        public abstract void RemoveHandler( Delegate handler );

        public abstract object InvokeHandler( Delegate handler, Arguments arguments );
    }
}
