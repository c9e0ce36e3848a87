using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace PostSharp.Aspects.Internals
{
    // The concrete advice arguments that the woven code creates: they call the binding that the woven code sets in
    // TypedBinding, passing the instance by reference (a value-type instance changed by the binding comes back).

    /// <summary>
    /// <see cref="MethodInterceptionArgs"/> of an intercepted method that returns nothing.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class MethodInterceptionArgsImpl : MethodInterceptionArgs
    {
        public MethodInterceptionArgsImpl( object instance, Arguments arguments )
            : base( instance, arguments )
        {
        }

        public MethodBinding TypedBinding { get; set; }

        public override object ReturnValue { get; set; }

        public override IMethodBinding Binding
        {
            get { return this.TypedBinding; }
        }

        public override void Proceed()
        {
            object instance = this.Instance;
            this.TypedBinding.Invoke( ref instance, this.Arguments, this );
            this.Instance = instance;
        }

        public override object Invoke( Arguments arguments )
        {
            object instance = this.Instance;
            this.TypedBinding.Invoke( ref instance, arguments, this );
            this.Instance = instance;
            return null;
        }
    }

    /// <summary>
    /// <see cref="MethodInterceptionArgs"/> of an intercepted method that returns a value.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class MethodInterceptionArgsImpl<TReturnValue> : MethodInterceptionArgs
    {
        public MethodInterceptionArgsImpl( object instance, Arguments arguments )
            : base( instance, arguments )
        {
        }

        public MethodBinding<TReturnValue> TypedBinding { get; set; }

        public TReturnValue TypedReturnValue { get; set; }

        public override object ReturnValue
        {
            get { return this.TypedReturnValue; }
            set { this.TypedReturnValue = (TReturnValue) value; }
        }

        public override IMethodBinding Binding
        {
            get { return this.TypedBinding; }
        }

        public override void Proceed()
        {
            object instance = this.Instance;
            this.TypedReturnValue = this.TypedBinding.Invoke( ref instance, this.Arguments, this );
            this.Instance = instance;
        }

        public override object Invoke( Arguments arguments )
        {
            object instance = this.Instance;
            TReturnValue returnValue = this.TypedBinding.Invoke( ref instance, arguments, this );
            this.Instance = instance;
            return returnValue;
        }
    }

    /// <summary>
    /// <see cref="MethodInterceptionArgs"/> of an intercepted async method that returns a <see cref="Task"/>.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class AsyncMethodInterceptionArgsImpl : MethodInterceptionArgs, IAsyncMethodInterceptionArgsInternal
    {
        public AsyncMethodInterceptionArgsImpl( object instance, Arguments arguments )
            : base( instance, arguments )
        {
        }

        public AsyncMethodBinding TypedBinding { get; set; }

        public override object ReturnValue { get; set; }

        public override IMethodBinding Binding
        {
            get { return this.TypedBinding; }
        }

        public override void Proceed()
        {
            this.ReturnValue = this.InvokeTask( this.Arguments );
        }

        public override object Invoke( Arguments arguments )
        {
            return this.InvokeTask( arguments );
        }

        public override Task ProceedAsync()
        {
            return this.InvokeTask( this.Arguments );
        }

        private Task InvokeTask( Arguments arguments )
        {
            object instance = this.Instance;
            Task task = this.TypedBinding.InvokeAsync( ref instance, arguments, this );
            this.Instance = instance;
            return task;
        }

        void IAsyncMethodInterceptionArgsInternal.GetResult( Task task )
        {
            task.GetAwaiter().GetResult();
        }

        Task IAsyncMethodInterceptionArgsInternal.AwaitResult( Task task )
        {
            return task;
        }
    }

    /// <summary>
    /// <see cref="MethodInterceptionArgs"/> of an intercepted async method that returns a <see cref="Task{TResult}"/>:
    /// <see cref="MethodInterceptionArgs.ReturnValue"/> holds the result once the task has completed.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class AsyncMethodInterceptionArgsImpl<TResult> : MethodInterceptionArgs, IAsyncMethodInterceptionArgsInternal
    {
        public AsyncMethodInterceptionArgsImpl( object instance, Arguments arguments )
            : base( instance, arguments )
        {
        }

        public AsyncMethodBinding<TResult> TypedBinding { get; set; }

        public TResult TypedReturnValue { get; set; }

        public override object ReturnValue
        {
            get { return this.TypedReturnValue; }
            set { this.TypedReturnValue = (TResult) value; }
        }

        public override IMethodBinding Binding
        {
            get { return this.TypedBinding; }
        }

        public override void Proceed()
        {
            this.TypedReturnValue = this.InvokeTask( this.Arguments ).GetAwaiter().GetResult();
        }

        public override object Invoke( Arguments arguments )
        {
            return this.InvokeTask( arguments ).GetAwaiter().GetResult();
        }

        public override async Task ProceedAsync()
        {
            this.TypedReturnValue = await this.InvokeTask( this.Arguments );
        }

        private Task<TResult> InvokeTask( Arguments arguments )
        {
            object instance = this.Instance;
            Task<TResult> task = this.TypedBinding.InvokeAsync( ref instance, arguments, this );
            this.Instance = instance;
            return task;
        }

        void IAsyncMethodInterceptionArgsInternal.GetResult( Task task )
        {
            this.TypedReturnValue = ( (Task<TResult>) task ).GetAwaiter().GetResult();
        }

        async Task IAsyncMethodInterceptionArgsInternal.AwaitResult( Task task )
        {
            this.TypedReturnValue = await (Task<TResult>) task;
        }
    }

    /// <summary>
    /// <see cref="LocationInterceptionArgs"/> of an intercepted field or property of type <typeparamref name="T"/>.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class LocationInterceptionArgsImpl<T> : LocationInterceptionArgs, ILocationInterceptionArgs<T>
    {
        public LocationInterceptionArgsImpl( object instance, Arguments index )
            : base( instance, index )
        {
        }

        public LocationBinding<T> TypedBinding { get; set; }

        public T TypedValue { get; set; }

        public override ILocationBinding Binding
        {
            get { return this.TypedBinding; }
        }

        public override object Value
        {
            get { return this.TypedValue; }
            set { this.TypedValue = (T) value; }
        }

        public override void ProceedGetValue()
        {
            this.TypedValue = this.GetCurrentTypedValue();
        }

        public override void ProceedSetValue()
        {
            this.SetNewTypedValue( this.TypedValue );
        }

        public override object GetCurrentValue()
        {
            return this.GetCurrentTypedValue();
        }

        public override void SetNewValue( object value )
        {
            this.SetNewTypedValue( (T) value );
        }

        public T GetCurrentTypedValue()
        {
            object instance = this.Instance;
            T value = this.TypedBinding.GetValue( ref instance, this.Index, this );
            this.Instance = instance;
            return value;
        }

        public void SetNewTypedValue( T value )
        {
            object instance = this.Instance;
            this.TypedBinding.SetValue( ref instance, this.Index, value, this );
            this.Instance = instance;
        }

        public override void Execute<TPayload>( ILocationInterceptionArgsAction<TPayload> action, ref TPayload payload )
        {
            action.Execute( this, ref payload );
        }
    }

    /// <summary>
    /// <see cref="EventInterceptionArgs"/> of an intercepted event.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class EventInterceptionArgsImpl : EventInterceptionArgs
    {
        public EventInterceptionArgsImpl( object instance, Arguments arguments, Delegate handler )
            : base( instance, arguments, handler )
        {
        }

        public EventBinding TypedBinding { get; set; }

        public override IEventBinding Binding
        {
            get { return this.TypedBinding; }
        }

        public override void ProceedAddHandler()
        {
            this.AddHandler( this.Handler );
        }

        public override void ProceedRemoveHandler()
        {
            this.RemoveHandler( this.Handler );
        }

        public override void ProceedInvokeHandler()
        {
            this.ReturnValue = this.InvokeHandler( this.Handler, this.Arguments );
        }

        public override void AddHandler( Delegate handler )
        {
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
