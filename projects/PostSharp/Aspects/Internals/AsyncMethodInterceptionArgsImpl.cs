/*
 * Interception arguments for async methods. Every Proceed, Invoke and ProceedAsync call goes
 * through CallBinding, which hands the current Instance by reference to the typed binding together
 * with this args object, then stores the possibly changed instance back before the task is waited
 * on. Proceed and Invoke block on the returned task with GetAwaiter().GetResult(), while
 * ProceedAsync awaits it, and a null task counts as already completed. The generic form keeps the
 * result in TypedReturnValue.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// <see cref="MethodInterceptionArgs"/> that woven code creates for an async method returning <see cref="Task"/>
    /// and passes to <see cref="IAsyncMethodInterceptionAspect.OnInvokeAsync"/>.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class AsyncMethodInterceptionArgsImpl : MethodInterceptionArgs, IAsyncMethodInterceptionArgsInternal
    {
        public AsyncMethodBinding TypedBinding;

        public AsyncMethodInterceptionArgsImpl( object instance, Arguments arguments )
            : base( instance, arguments )
        {
        }

        /// <summary>
        /// Writes are ignored and reads give null, since a Task method has no result to carry.
        /// </summary>
        public override object ReturnValue { get => null; set { } }

        public override IMethodBinding Binding => this.TypedBinding;

        public override void Proceed()
        {
            // Blocks until the task completes; a faulted task rethrows its own exception here, not
            // one wrapped in an AggregateException.
            this.CallBinding( this.Arguments )?.GetAwaiter().GetResult();
        }

        public override object Invoke( Arguments arguments )
        {
            this.CallBinding( arguments )?.GetAwaiter().GetResult();
            return null;
        }

        internal override Task ProceedAsync()
        {
            return ( (IAsyncMethodInterceptionArgsInternal) this ).AwaitResult( this.CallBinding( this.Arguments ) );
        }

        private Task CallBinding( Arguments arguments )
        {
            object instance = this.Instance;
            Task task = this.TypedBinding.InvokeAsync( ref instance, arguments, this );
            // Written back so that an instance that the binding replaced or changed is visible
            // through Instance afterwards.
            this.Instance = instance;
            return task;
        }

        void IAsyncMethodInterceptionArgsInternal.GetResult( Task task )
        {
            task?.GetAwaiter().GetResult();
        }

        async Task IAsyncMethodInterceptionArgsInternal.AwaitResult( Task task )
        {
            if ( task != null )
                await task;
        }
    }

    /// <summary>
    /// <see cref="MethodInterceptionArgs"/> that woven code creates for an async method returning
    /// <see cref="Task{TResult}"/>; woven code reads <see cref="TypedReturnValue"/> when the advice completes.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class AsyncMethodInterceptionArgsImpl<TResult> : MethodInterceptionArgs, IAsyncMethodInterceptionArgsInternal
    {
        public AsyncMethodBinding<TResult> TypedBinding;

        public TResult TypedReturnValue;

        public AsyncMethodInterceptionArgsImpl( object instance, Arguments arguments )
            : base( instance, arguments )
        {
        }

        public override object ReturnValue
        {
            get => this.TypedReturnValue;
            // A value of the wrong type throws InvalidCastException; null throws when TResult is a
            // value type.
            set => this.TypedReturnValue = (TResult) value;
        }

        public override IMethodBinding Binding => this.TypedBinding;

        public override void Proceed()
        {
            ( (IAsyncMethodInterceptionArgsInternal) this ).GetResult( this.CallBinding( this.Arguments ) );
        }

        public override object Invoke( Arguments arguments )
        {
            Task<TResult> task = this.CallBinding( arguments );
            // Unlike Proceed, this returns the result without storing it in TypedReturnValue.
            return task == null ? default : task.GetAwaiter().GetResult();
        }

        internal override Task ProceedAsync()
        {
            return ( (IAsyncMethodInterceptionArgsInternal) this ).AwaitResult( this.CallBinding( this.Arguments ) );
        }

        private Task<TResult> CallBinding( Arguments arguments )
        {
            object instance = this.Instance;
            Task<TResult> task = this.TypedBinding.InvokeAsync( ref instance, arguments, this );
            this.Instance = instance;
            return task;
        }

        void IAsyncMethodInterceptionArgsInternal.GetResult( Task task )
        {
            // Blocks like Proceed and then stores the result; a null task stores default(TResult),
            // for example 0 for int.
            this.TypedReturnValue = task == null ? default : ( (Task<TResult>) task ).GetAwaiter().GetResult();
        }

        async Task IAsyncMethodInterceptionArgsInternal.AwaitResult( Task task )
        {
            // The result is stored only once the awaited task completes; if it faults, the
            // exception propagates and TypedReturnValue keeps its earlier value.
            this.TypedReturnValue = task == null ? default : await (Task<TResult>) task;
        }
    }
}
