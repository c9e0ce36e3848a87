/*
 * Runs a one-time asynchronous initialization for derived objects. It first assigns the imported
 * services registered for the object's type and each of its base types, then calls the overridable
 * InitializeAsync. BeginInitialize starts this at most once, using a compare-exchange on status.
 * The outcome, success or exception, is published through a single TaskCompletionSource that
 * WhenInitializedAsync and IsInitialized read. Dispose cancels a pending initialization and defers
 * Dispose(bool) until that task completes.
 */
using Microsoft.VisualStudio.Threading;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Locator;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services
{
    [AsyncInitializedObjectAspect]
    [SuppressWarning( "THR025" )]
    public abstract class AsyncInitializedObject : IAsyncInitializedService, IDisposable
    {
        /// <summary>
        /// Static registry shared by all instances, keyed by declaring type, holding the imports
        /// whose services are assigned before InitializeAsync runs.
        /// </summary>
        private readonly static ConcurrentDictionary<Type, ConcurrentBag<ImportBaseAttribute>> autoInitializedLocations = new ConcurrentDictionary<Type, ConcurrentBag<ImportBaseAttribute>>();
        private readonly TaskCompletionSource<bool> initializeTask = new TaskCompletionSource<bool>();
        private volatile int status;
        private volatile CancellationTokenSource initializationCancellationTokenSource = new CancellationTokenSource();

        protected internal void BeginInitialize()
        {
            // Only the caller that moves status from NotInitialized to Initializing starts the
            // work, so repeated calls do nothing. The returned task is not awaited; every failure
            // is caught and stored in initializeTask.
            if ( Interlocked.CompareExchange( ref status, (int) Lifecycle.Initializing, (int) Lifecycle.NotInitialized ) == (int) Lifecycle.NotInitialized )
            {
                this.CallInitializeAsync();
            }
        }

        private async Task CallInitializeAsync()
        {
            try
            {
                var cancellationTokenSource = initializationCancellationTokenSource; //make cancellation source copy because Dispose will nullify it

                await this.AssignServicesAsync( this.GetType() );

                await this.InitializeAsync( cancellationTokenSource.Token );

                // Reached only on success; after an exception the source is left undisposed and
                // status stays Initializing.
                cancellationTokenSource.Dispose();
                initializationCancellationTokenSource = null;

                status = (int) Lifecycle.Initialized;

                initializeTask.TrySetResult( true );
            }
            catch ( Exception e )
            {
                // We should not lose initialization exceptions.

                initializeTask.TrySetException( e );
            }
        }

        private async ValueTask AssignServicesAsync( Type type )
        {
            // A constructed type such as Foo<int> is looked up as Foo<>, so imports registered
            // against the open definition still match.
            var typeToLookup = type.IsConstructedGenericType ? type.GetGenericTypeDefinition() : type;

            if ( autoInitializedLocations.TryGetValue( typeToLookup, out var locators ) )
            {
                foreach ( var locator in locators )
                {
                    await locator.AssignServiceAsync( this );
                }
            }

            // Recursion walks up to object, so imports declared on base classes are also assigned,
            // after those of the derived class.
            var baseType = type.BaseType;

            if ( baseType != null )
            {
                await this.AssignServicesAsync( baseType );
            }
        }


        public void Dispose()
        {
            // This is also true when initialization failed, because a faulted task counts as
            // completed; disposal then happens synchronously.
            if ( !this.IsInitialized )
            {

                // Kick off cancellation token if initialization is not completed yet.
                // In case if WhenInitializedAsync was not called we need to schedule
                // object disposition in continuation block in order not to lost original exception.

                this.initializationCancellationTokenSource?.Cancel();

                // If initialization is incomplete we need to finish it first and only then do disposal.

                this.initializeTask.Task.ContinueWith( t => this.Dispose( true ), TaskScheduler.Default );
            }
            else
            {
                // If we have completed initialization then dispose synchronously.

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

        public Task WhenInitializedAsync( CancellationToken cancellationToken = default( CancellationToken ) )
        {
            // A default token can never cancel and a completed task needs no wrapper, so the
            // shared task is returned directly.
            if ( this.initializeTask.Task.IsCompleted || cancellationToken == default( CancellationToken ) )
            {
                return this.initializeTask.Task;
            }
            else
            {
                // Cancelling the token abandons only this wait; initialization itself keeps
                // running.
                return this.initializeTask.Task.WithCancellation( cancellationToken );
            }
        }

        public bool IsInitialized => this.initializeTask.Task.IsCompleted;


        private enum Lifecycle
        {
            NotInitialized = 0,
            Initializing = 1,
            Initialized = 2,
        }

        internal static void AddAutoInitializeLocation( ImportBaseAttribute import )
        {

            // Checking first avoids allocating a bag when one already exists. GetOrAdd makes
            // concurrent first registrations for a type end up in the same bag.
            if (!autoInitializedLocations.TryGetValue( import.TargetLocation.DeclaringType, out var items))
            {
                items = autoInitializedLocations.GetOrAdd( import.TargetLocation.DeclaringType, new ConcurrentBag<ImportBaseAttribute>() );
            }

            items.Add( import );
        }
    }
}
