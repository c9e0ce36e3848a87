using Microsoft.VisualStudio.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Locator
{
    // Note that it looks similar to System.Lazy<T>. Semantically, this is not any different except for the the fact that
    // we want to wait and we want the waiting to be cancellable.
    public struct AsyncRef<T>
    {
        private readonly bool isAsyncInitializedDeclaringType;

        public AsyncRef(Task<T> task, bool isAsyncInitializedDeclaringType)
        {
            this.Task = task;
            this.isAsyncInitializedDeclaringType = isAsyncInitializedDeclaringType;
        }

        public Task<T> Task { get; }

        /// <summary>
        /// A completed task is returned as is, so a result that is already there is returned even
        /// under a cancelled token. Otherwise WithCancellation only abandons this wait; the import
        /// task itself keeps running.
        /// </summary>
        public Task<T> GetValueAsync( CancellationToken cancellationToken )
        {
            // If the import task is complete, return it directly, and we don't want the cancellation
            // token set by our caller to cancel the wait because we're not going to wait in that case.

            if (this.Task.IsCompleted)
            {
                return this.Task;
            }
            else
            {
                return this.Task.WithCancellation(cancellationToken);
            }
        }

        public T Value
        {
            get
            {
                // Value never blocks. Read it only after GetValueAsync or IsAvailable has shown
                // completion.
                if (!this.Task.IsCompleted)
                {
                    throw new PostSharp.Patterns.AssertionFailedException("The service has not been initialized.");
                }

                return this.Task.Result;
            }
        }

        public bool IsNull => this.Task == null;

        /// <summary>
        /// For the flagged case, a completed task is not enough: the result is also cast to
        /// AsyncInitializedObject and must report IsInitialized.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                // Fast test
                if (!this.Task.IsCompleted)
                    return false;

                // More complex test for async-initialized services.
                if (this.isAsyncInitializedDeclaringType && !((AsyncInitializedObject) (object) this.Task.Result).IsInitialized)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Returns a <see cref="Task"/> that awaits this object until it is available or
        /// until the cancellation token has been signaled.
        /// </summary>
        public Task WhenAvailableAsync( CancellationToken cancellationToken )
            => this.GetValueAsync(cancellationToken);

        /// <summary>
        /// Returns a <see cref="ValueTask"/> that awaits this object until it is available, until the timeout
        /// has elapsed or until the cancellation token has been signaled.
        /// </summary>
        public async ValueTask<bool> WhenAvailableOrTimeoutAsync( int timeout, CancellationToken cancellationToken )
        {
            if (this.IsAvailable)
                return true;

            // The timeout is in milliseconds, and Timeout.Infinite (-1) disables it. For example,
            // 5000 ends the wait after five seconds.
            var cancellationSource = new CancellationTokenSource( timeout );

            // Caller cancellation is forwarded into the timed source, so either one ends the wait.
            // Disposing the registration stops later caller cancellation from reaching the source.
            using (cancellationToken.Register( o => ((CancellationTokenSource) o).Cancel(), cancellationSource ))
            {
                try
                {
                    await this.WhenAvailableAsync( cancellationSource.Token );
                    return true;
                }
                catch (OperationCanceledException)
                {
                    // Both timeout and caller cancellation yield false rather than an exception;
                    // other failures of the import task still propagate.
                    return false;
                }
            }
        }
    }
}
