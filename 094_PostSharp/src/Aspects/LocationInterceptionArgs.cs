/*
 * Abstract argument object for field or property interception advice. It carries the target
 * instance through the base class and, for indexers, the index arguments. Derived classes supply
 * the value, the binding and the Proceed calls that reach the underlying location.
 */
using System.Diagnostics;

namespace PostSharp.Aspects
{
    [DebuggerNonUserCode, DebuggerStepThrough]
    public abstract class LocationInterceptionArgs : LocationLevelAdviceArgs, ILocationInterceptionArgs
    {
        private Arguments indexerArguments;

        public abstract ILocationBinding Binding { [DebuggerHidden] get; }

        public abstract object Value { [DebuggerHidden] get; [DebuggerHidden] set; }

        public abstract void ProceedGetValue();
        public abstract void ProceedSetValue();
        public abstract object GetCurrentValue();
        public abstract void SetNewValue( object value );

        public abstract void Execute<TPayload>( ILocationInterceptionArgsAction<TPayload> action, ref TPayload payload );

        [DebuggerHidden]
        internal LocationInterceptionArgs( object instance, Arguments index )
            : base( instance )
        {
            this.Index = index;
        }

        /// <summary>
        /// Only the constructor assigns this, and the private setter keeps it fixed afterwards.
        /// </summary>
        public Arguments Index
        {
            [DebuggerHidden]
            get { return this.indexerArguments; }
            [DebuggerHidden]
            private set { this.indexerArguments = value; }
        }
    }
}
