/*
 * Wraps a task that produces a service so callers can read the result synchronously once it has
 * completed, await it with optional cancellation, or wait until it is usable. When the flag passed
 * to the constructor is set, "available" also requires the result, cast to AsyncInitializedObject,
 * to report IsInitialized, and the waiting methods await its initialization as well.
 * WhenAvailableOrTimeoutAsync merges a millisecond timeout and the caller's token into one
 * cancellation source.
 */
using Microsoft.VisualStudio.Threading;

using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Locator
{
    public partial struct AsyncRef<T>
    {
        /// <summary>
        /// When true, T is handled as an AsyncInitializedObject, and the casts below throw if it is
        /// not one.
        /// </summary>
        private readonly bool isAsyncInitializedDeclaringType;

        public AsyncRef( Task<T> task, bool isAsyncInitializedDeclaringType )
        {
            this.Task = task;
            this.isAsyncInitializedDeclaringType = isAsyncInitializedDeclaringType;
        }

        // ReSharper disable once MemberHidesStaticFromOuterClass
        public Task<T> Task { get; }

        public Task<T> GetValueAsync( CancellationToken cancellationToken = default(CancellationToken) )
        {
            // A completed task or a non-cancelable token needs no wrapper. Otherwise
            // WithCancellation lets only the caller's wait end early, while the underlying task
            // keeps running.
            if ( this.Task.IsCompleted ||
                 cancellationToken == default(CancellationToken) )
            {
                return this.Task;
            }
            else
            {
                return this.Task.WithCancellation( cancellationToken );
            }
        }

        public T Value
        {
            get
            {
                // Reading Result on an unfinished task would block, so this getter demands
                // completion instead.
                if ( !this.Task.IsCompleted )
                {
                    throw new PostSharp.Patterns.AssertionFailedException( "The service has not been initialized." );
                }

                return this.Task.Result;
            }
        }

        public bool IsNull => this.Task == null;

        public bool IsAvailable
        {
            get
            {
                if ( !this.Task.IsCompleted )
                {
                    return false;
                }

                // The cast goes through object because T is an unconstrained type parameter.
                if ( this.isAsyncInitializedDeclaringType && !((AsyncInitializedObject) (object) this.Task.Result).IsInitialized )
                {
                    return false;
                }

                return true;
            }
        }

        public async Task WhenAvailableAsync( CancellationToken cancellationToken = default(CancellationToken) )
        {
            T value = await this.GetValueAsync( cancellationToken );

            if ( this.isAsyncInitializedDeclaringType )
            {
                await ((AsyncInitializedObject) (object) value).WhenInitializedAsync( cancellationToken );
            }
        }

        public async ValueTask<bool> WhenAvailableOrTimeoutAsync( int timeout, CancellationToken cancellationToken )
        {
            if ( this.IsAvailable )
            {
                return true;
            }

            CancellationTokenSource timeoutCancellationTokenSource = new CancellationTokenSource( timeout );

            // The caller's token cancels the timeout source too, so one token covers both
            // conditions. Disposing the registration unhooks it on exit.
            using ( cancellationToken.Register(
                                               o =>
                                               {
                                                   ((CancellationTokenSource) o).Cancel();
                                               },
                                               timeoutCancellationTokenSource ) )
            {
                try
                {
                    await this.WhenAvailableAsync( timeoutCancellationTokenSource.Token );
                }
                catch ( OperationCanceledException )
                {
                    // A timeout and a caller cancellation both yield false instead of throwing.
                    return false;
                }
            }

            return true;
        }
    }
}
