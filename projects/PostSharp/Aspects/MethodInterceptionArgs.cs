using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Arguments of <see cref="IMethodInterceptionAspect.OnInvoke"/>: the intercepted call, which the advice may go
    /// on with (<see cref="Proceed"/>), change or replace.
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

        /// <summary>
        /// Gets the arguments of the call; the advice may change them before <see cref="Proceed"/>.
        /// </summary>
        public Arguments Arguments { [DebuggerHidden] get; [Constraints.Internal, DebuggerHidden] set; }

        /// <summary>
        /// Gets the intercepted method.
        /// </summary>
        public MethodBase Method { [DebuggerHidden] get; [Constraints.Internal, DebuggerHidden] set; }

        /// <summary>
        /// Gets or sets the value that the intercepted call returns (<c>null</c> for <c>void</c> methods).
        /// </summary>
        public abstract object ReturnValue { get; set; }

        /// <summary>
        /// Gets the binding that calls the original body of the method.
        /// </summary>
        public abstract IMethodBinding Binding { get; }

        /// <summary>
        /// Calls the original body of the method (or the next aspect) with <see cref="Arguments"/> and sets
        /// <see cref="ReturnValue"/>.
        /// </summary>
        public abstract void Proceed();

        /// <summary>
        /// Calls the original body of the method with other arguments and returns its return value, leaving
        /// <see cref="ReturnValue"/> as it is.
        /// </summary>
        public abstract object Invoke( Arguments arguments );

        /// <summary>
        /// Calls the original body of an async method and waits for its task; only the arguments of async
        /// interception support it.
        /// </summary>
        internal virtual Task ProceedAsync()
        {
            throw new System.NotSupportedException( "The intercepted method is not called asynchronously." );
        }
    }
}
