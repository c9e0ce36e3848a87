/*
 * Extends AsyncLazy<T> and records in IsAsync which constructor was used. The asynchronous form
 * takes a factory and a JoinableTaskFactory. In the synchronous form, the factory runs when the
 * value is first requested and its result is wrapped in an already completed task, with no
 * JoinableTaskFactory.
 */
using Microsoft.VisualStudio.Threading;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Locator
{
    public class AsyncLazyActivator<T> : AsyncLazy<T>
    {
        private bool isAsync;

        public bool IsAsync
        {
            get { return Volatile.Read(ref this.isAsync); }
        }

        public AsyncLazyActivator( Func<Task<T>> asyncValueFactory, JoinableTaskFactory joinableTaskFactory ) : base( asyncValueFactory, joinableTaskFactory )
        {
            Volatile.Write( ref this.isAsync, true );
        }

        public AsyncLazyActivator( Func<T> syncValueFactory ) : base( () => Task.FromResult( syncValueFactory() ), null )
        {
            Volatile.Write( ref this.isAsync, false );
        }
    }
}
