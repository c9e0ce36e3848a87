using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Base class of the arguments that the woven code gives to advices: the instance on which the advised
    /// element runs (<c>null</c> for static elements).
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public class AdviceArgs
    {
        private object instance;

        [DebuggerHidden]
        public AdviceArgs( object instance )
        {
            this.instance = instance;
        }

        /// <summary>
        /// Gets or sets the instance; an advice may replace it when the instance is a value type passed by reference.
        /// </summary>
        public object Instance
        {
            [DebuggerHidden]
            get { return this.instance; }
            [DebuggerHidden]
            set { this.instance = value; }
        }
    }

    /// <summary>
    /// Arguments of <see cref="IMethodInterceptionAspect.OnInvoke"/>: the arguments of the intercepted call, its
    /// return value, and the means to call the intercepted method (<see cref="Proceed"/>, <see cref="Invoke"/>).
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public abstract class MethodInterceptionArgs : AdviceArgs
    {
        [DebuggerHidden]
        internal MethodInterceptionArgs( object instance, Arguments arguments )
            : base( instance )
        {
            this.Arguments = arguments;
        }

        public Arguments Arguments
        {
            [DebuggerHidden]
            get;
            [Constraints.Internal]
            [DebuggerHidden]
            set;
        }

        public MethodBase Method
        {
            [DebuggerHidden]
            get;
            [Constraints.Internal]
            [DebuggerHidden]
            set;
        }

        public DeclarationIdentifier DeclarationIdentifier
        {
            [DebuggerHidden]
            get;
            [Constraints.Internal]
            [DebuggerHidden]
            set;
        }

        /// <summary>
        /// Gets or sets the value that the intercepted call returns.
        /// </summary>
        public abstract object ReturnValue { get; set; }

        /// <summary>
        /// Gets the binding through which the intercepted method is called.
        /// </summary>
        public abstract IMethodBinding Binding { get; }

        /// <summary>
        /// Calls the intercepted method with <see cref="Arguments"/> on <see cref="AdviceArgs.Instance"/> and stores
        /// its result in <see cref="ReturnValue"/>.
        /// </summary>
        public abstract void Proceed();

        /// <summary>
        /// Calls the intercepted method with other arguments and returns its result, leaving
        /// <see cref="ReturnValue"/> unchanged.
        /// </summary>
        public abstract object Invoke( Arguments arguments );

        /// <summary>
        /// Calls the intercepted async method with <see cref="Arguments"/> and stores, once the returned task
        /// completes, its result in <see cref="ReturnValue"/>.
        /// </summary>
        public virtual Task ProceedAsync()
        {
            try
            {
                this.Proceed();
            }
            catch ( Exception e )
            {
                TaskCompletionSource<object> failed = new TaskCompletionSource<object>();
                failed.SetException( e );
                return failed.Task;
            }

            Task task = this.ReturnValue as Task;
            return task ?? Task.FromResult( this.ReturnValue );
        }
    }

    /// <summary>
    /// Arguments of the advices of <see cref="IEventInterceptionAspect"/>: the handler being added, removed or
    /// invoked, and the means to proceed with the original accessor.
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
        public Delegate Handler { get; set; }

        /// <summary>
        /// Gets the arguments given to the handler when it is invoked.
        /// </summary>
        public Arguments Arguments
        {
            [DebuggerHidden]
            get;
            [Constraints.Internal]
            [DebuggerHidden]
            set;
        }

        public EventInfo Event
        {
            [DebuggerHidden]
            get;
            [Constraints.Internal]
            [DebuggerHidden]
            set;
        }

        public DeclarationIdentifier DeclarationIdentifier
        {
            [DebuggerHidden]
            get;
            [Constraints.Internal]
            [DebuggerHidden]
            set;
        }

        /// <summary>
        /// Gets or sets the value returned by the handler invocation.
        /// </summary>
        public object ReturnValue { get; set; }

        public abstract IEventBinding Binding { get; }

        public abstract void ProceedAddHandler();

        public abstract void ProceedRemoveHandler();

        public abstract void ProceedInvokeHandler();

        public abstract void AddHandler( Delegate handler );

        public abstract void RemoveHandler( Delegate handler );

        public abstract object InvokeHandler( Delegate handler, Arguments arguments );
    }

    /// <summary>
    /// Result of <see cref="IAsyncMethodBinding.InvokeAsync"/>: an awaitable over the task of the invoked method.
    /// </summary>
    public struct MethodBindingInvokeAwaitable
    {
        private readonly Task task;

        public MethodBindingInvokeAwaitable( Task task )
        {
            this.task = task;
        }

        public Task AsTask()
        {
            return this.task;
        }

        public System.Runtime.CompilerServices.TaskAwaiter GetAwaiter()
        {
            return this.task.GetAwaiter();
        }
    }

    /// <summary>
    /// Depth of constructor chaining that woven constructors pass along, so that only the outermost constructor
    /// runs the instance-constructed advices.
    /// </summary>
    public struct ConstructorDepth
    {
        private readonly int depth;

        private ConstructorDepth( int depth )
        {
            this.depth = depth;
        }

        public static readonly ConstructorDepth Zero = new ConstructorDepth( 0 );

        public bool IsZero
        {
            get { return this.depth == 0; }
        }

        public ConstructorDepth Increment()
        {
            return new ConstructorDepth( this.depth + 1 );
        }

        public override string ToString()
        {
            return this.depth.ToString();
        }
    }
}
