using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PostSharp.Aspects
{
    /// <summary>
    /// What <see cref="IAsyncMethodBinding.InvokeAsync"/> returns: an awaitable call of the original body.
    /// </summary>
    public readonly struct MethodBindingInvokeAwaitable
    {
        private readonly Task task;

        public MethodBindingInvokeAwaitable( Task task )
        {
            this.task = task;
        }

        /// <summary>
        /// Gets the task of the call (a completed task when the method returned <c>null</c>).
        /// </summary>
        public Task Task => this.task ?? Task.FromResult( (object) null );

        public TaskAwaiter GetAwaiter() => this.Task.GetAwaiter();
    }
}
