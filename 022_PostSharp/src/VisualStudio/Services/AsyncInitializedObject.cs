/*
 * Runs a one-time asynchronous initialization for derived service objects. BeginInitialize moves
 * the status from not-initialized to preparing atomically, so only the first caller starts
 * CallInitializeAsync. That method assigns every import registered through
 * AddAutoInitializeLocation for the object's type and its base types, then runs the overridable
 * InitializeAsync, and completes a shared completion source. WhenInitializedAsync and
 * IsInitialized observe that source, and Dispose waits on it before calling Dispose(bool).
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services
{
    [AsyncInitializedObjectAspect]
    [SuppressWarning( "THR025" )]
    public abstract class AsyncInitializedObject: IAsyncInitializedService, IDisposable
    {
        protected internal void BeginInitialize( CancellationToken cancellationToken )
        {
            // CompareExchange returns the prior value, so only the caller that sees NotInitialized
            // (0) starts work; a concurrent or later call sees Preparing (1) or Completed (2) and
            // does nothing.
            if ( Interlocked.CompareExchange( ref this.status, Status.Preparing, Status.NotInitialized ) == Status.NotInitialized )
            {
                this.CallInitializeAsync( cancellationToken );
            }
        }

        private async Task CallInitializeAsync( CancellationToken cancellationToken )
        {
            try
            {
                // Captured before the field is cleared; InitializeAsync gets this source's token
                // so Dispose can cancel it, while service assignment uses the caller's token.
                var localInitializationCancellationTokenSource = this.initializationCancellationTokenSource;
                
                await this.AssignServicesAsync( this.GetType(), cancellationToken );
                await this.InitializeAsync( localInitializationCancellationTokenSource.Token );
                

                localInitializationCancellationTokenSource.Dispose();
                this.initializationCancellationTokenSource = null;

                this.status = Status.Completed;
                this.initializeTask.TrySetResult( true );
            }
            catch ( Exception e )
            {
                // Any failure, including a cancellation requested by Dispose, faults the
                // completion source, so waiters see the exception and IsInitialized becomes true;
                // status stays Preparing, so BeginInitialize never starts another attempt.
                this.initializeTask.TrySetException( e );
            }
        }

        private async ValueTask AssignServicesAsync( Type type, CancellationToken cancellationToken )
        {
            // A constructed type such as Foo<int> is looked up by its definition Foo<>, matching
            // imports registered under the generic definition.
            var typeToCheck = type.IsConstructedGenericType
                ? type.GetGenericTypeDefinition()
                : type;
            if ( autoInitializedLocations.TryGetValue( typeToCheck, out var autoInitializedLocation ) )
            {
                foreach ( var import in autoInitializedLocation )
                {
                    await import.AssignServiceAsync( this, cancellationToken );
                }
            }

            // Recursion runs from the most derived type up to object, whose BaseType is null and
            // ends the walk.
            if ( type.BaseType != null )
            {
                await this.AssignServicesAsync( type.BaseType, cancellationToken );
            }
        }

        private static readonly ConcurrentDictionary<Type, ConcurrentBag<ImportBaseAttribute>> autoInitializedLocations = new ConcurrentDictionary<Type, ConcurrentBag<ImportBaseAttribute>>();
        private readonly TaskCompletionSource<bool> initializeTask = new TaskCompletionSource<bool>();

        internal static void AddAutoInitializeLocation( ImportBaseAttribute import )
        {
            // TryGetValue first avoids allocating a bag on every call; GetOrAdd settles a race so
            // concurrent callers share one bag.
            if ( !autoInitializedLocations.TryGetValue( import.TargetLocation.DeclaringType, out var imports ) )
            {
                imports = autoInitializedLocations.GetOrAdd(
                              import.TargetLocation.DeclaringType,
                              new ConcurrentBag<ImportBaseAttribute>() );
            }

            imports.Add( import );
        }

        private static class Status
        {
            public const int NotInitialized = 0;
            public const int Preparing = 1;
            public const int Completed = 2;
        }

        private volatile int status;
        private volatile CancellationTokenSource initializationCancellationTokenSource = new CancellationTokenSource();

        public void Dispose()
        {
            if ( !this.IsInitialized )
            {
                this.initializationCancellationTokenSource?.Cancel();
                // Before initialization ends, Dispose(true) is deferred until the completion
                // source succeeds or faults, and runs on the default scheduler.
                this.initializeTask.Task.ContinueWith( t =>
                                                       {
                                                           this.Dispose( true );
                                                       }, TaskScheduler.Default );
            }
            else
            {
                this.Dispose( true );
            }
        }

        protected virtual void Dispose( bool disposing )
        {
        }

        protected virtual Task InitializeAsync( CancellationToken cancellationToken )
        {
            return Task.CompletedTask;
        }

        public Task WhenInitializedAsync( CancellationToken cancellationToken )
        {
            // Once completed the task is returned as is; otherwise WithCancellation lets the
            // caller stop waiting without cancelling the initialization itself.
            return this.initializeTask.Task.IsCompleted ? this.initializeTask.Task : this.initializeTask.Task.WithCancellation( cancellationToken );
        }


        /// <summary>
        /// Also true when initialization faulted.
        /// </summary>
        public bool IsInitialized => this.initializeTask.Task.IsCompleted;
    }
}
