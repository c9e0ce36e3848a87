using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PostSharp.Aspects
{
    /// <summary>
    /// What <see cref="IAsyncMethodBinding.InvokeAsync"/> returns: an awaitable call of the original body, whose
    /// result is the return value of the method (<c>null</c> for a <see cref="Task"/>).
    /// </summary>
    public readonly struct MethodBindingInvokeAwaitable
    {
        private readonly Task task;
        private readonly Func<Task, object> getResult;

        public MethodBindingInvokeAwaitable( Task task )
        {
            this.task = task;
            this.getResult = null;
        }

        private MethodBindingInvokeAwaitable( Task task, Func<Task, object> getResult )
        {
            this.task = task;
            this.getResult = getResult;
        }

        /// <summary>
        /// Makes the awaitable of a call returning a <see cref="Task{TResult}"/>, whose result it gives.
        /// </summary>
        public static MethodBindingInvokeAwaitable Create<TResult>( Task<TResult> task )
        {
            return new MethodBindingInvokeAwaitable( task, t => ( (Task<TResult>) t ).Result );
        }

        /// <summary>
        /// Gets the task of the call (a completed task when the method returned <c>null</c>).
        /// </summary>
        public Task Task => this.task ?? Task.FromResult( (object) null );

        public Awaiter GetAwaiter() => new Awaiter( this.Task, this.getResult );

        /// <summary>
        /// Awaiter of a <see cref="MethodBindingInvokeAwaitable"/>.
        /// </summary>
        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Task task;
            private readonly Func<Task, object> getResult;

            internal Awaiter( Task task, Func<Task, object> getResult )
            {
                this.task = task;
                this.getResult = getResult;
            }

            public bool IsCompleted => this.task.IsCompleted;

            public object GetResult()
            {
                this.task.GetAwaiter().GetResult();

                return this.getResult?.Invoke( this.task );
            }

            public void OnCompleted( Action continuation ) => this.task.GetAwaiter().OnCompleted( continuation );

            public void UnsafeOnCompleted( Action continuation ) => this.task.GetAwaiter().UnsafeOnCompleted( continuation );
        }
    }
}
