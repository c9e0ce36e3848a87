using System.Diagnostics;
using System.Threading.Tasks;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Base of the binding classes that the weaver generates for intercepted async methods returning
    /// <see cref="Task"/>.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public abstract class AsyncMethodBinding : IAsyncMethodBinding
    {
        public abstract Task InvokeAsync( ref object instance, Arguments arguments, object aspectArgs );

        MethodBindingInvokeAwaitable IAsyncMethodBinding.InvokeAsync( ref object instance, Arguments arguments )
        {
            return new MethodBindingInvokeAwaitable( this.InvokeAsync( ref instance, arguments, null ) );
        }

        object IMethodBinding.Invoke( ref object instance, Arguments arguments )
        {
            Task task = this.InvokeAsync( ref instance, arguments, null );
            task?.GetAwaiter().GetResult();
            return null;
        }
    }

    /// <summary>
    /// Base of the binding classes that the weaver generates for intercepted async methods returning
    /// <see cref="Task{TResult}"/>.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public abstract class AsyncMethodBinding<TResult> : IAsyncMethodBinding
    {
        public abstract Task<TResult> InvokeAsync( ref object instance, Arguments arguments, object aspectArgs );

        MethodBindingInvokeAwaitable IAsyncMethodBinding.InvokeAsync( ref object instance, Arguments arguments )
        {
            return MethodBindingInvokeAwaitable.Create( this.InvokeAsync( ref instance, arguments, null ) );
        }

        object IMethodBinding.Invoke( ref object instance, Arguments arguments )
        {
            Task<TResult> task = this.InvokeAsync( ref instance, arguments, null );
            return task == null ? default : task.GetAwaiter().GetResult();
        }
    }
}
