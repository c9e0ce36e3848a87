/*
 * Mutable state passed to method-execution advice. It holds the target instance through the base
 * class, the called method and its arguments, and fields the advice reads or writes: the return
 * value, a yielded value, an exception and the flow behavior. All are plain stored fields with no
 * validation. The Method and Arguments setters carry an internal-use constraint, while the other
 * setters are open for advice to change.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace PostSharp.Aspects
{
    [DebuggerNonUserCode, DebuggerStepThrough]
    public class MethodExecutionArgs : AdviceArgs
    {
        private MethodBase method;
        private Arguments arguments;
        private object returnValue;
        private object yieldValue;
        private Exception exception;
        private FlowBehavior flowBehavior;
        private object methodExecutionTag;

        [DebuggerHidden]
        public MethodExecutionArgs( object instance, Arguments arguments )
            : base( instance )
        {
            // Assigns through the property setter rather than the field. Method stays null until
            // it is assigned.
            this.Arguments = arguments;
        }

        public MethodBase Method
        {
            [DebuggerHidden]
            get { return this.method; }
            [Constraints.Internal]
            [DebuggerHidden]
            set { this.method = value; }
        }

        public Arguments Arguments
        {
            [DebuggerHidden]
            get { return this.arguments; }
            [Constraints.Internal]
            [DebuggerHidden]
            set { this.arguments = value; }
        }

        public object ReturnValue
        {
            [DebuggerHidden]
            get { return this.returnValue; }
            [DebuggerHidden]
            set { this.returnValue = value; }
        }

        public object YieldValue
        {
            [DebuggerHidden]
            get { return this.yieldValue; }
            [DebuggerHidden]
            set { this.yieldValue = value; }
        }

        public Exception Exception
        {
            [DebuggerHidden]
            get { return this.exception; }
            [DebuggerHidden]
            set { this.exception = value; }
        }

        public FlowBehavior FlowBehavior
        {
            [DebuggerHidden]
            get { return this.flowBehavior; }
            [DebuggerHidden]
            set { this.flowBehavior = value; }
        }

        /// <summary>
        /// An untyped slot that this class never reads. Any object stored here stays on this args
        /// instance for later reads.
        /// </summary>
        public object MethodExecutionTag
        {
            [DebuggerHidden]
            get { return this.methodExecutionTag; }
            [DebuggerHidden]
            set { this.methodExecutionTag = value; }
        }
    }
}
