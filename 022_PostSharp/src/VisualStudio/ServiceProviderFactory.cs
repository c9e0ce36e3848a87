/*
 * Keeps one shared instance that records the Visual Studio async and sync service providers and
 * the component model, and lets callers await until they are set. SetServiceProviderAsync stores
 * the providers, resolves the component model and then completes a shared TaskCompletionSource.
 * GetInitializedProviderAsync hands out that task, so callers that ask early wait, and later
 * callers get the finished result. SignalError faults the same task so that waiters stop waiting.
 * Both paths use TrySet, so only the first outcome recorded on the task counts.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Services;

namespace PostSharp.VisualStudio
{
    /// <summary>
    /// Singleton that allows to get the service provider.
    /// </summary>
    [Synchronized]
    public sealed class ServiceProviderFactory
    {
        static ServiceProviderFactory()
        {
            instance = new ServiceProviderFactory();
        }

        private static readonly ServiceProviderFactory instance;

        
        /// <summary>
        /// Gets the <see cref="IComponentModel"/> service if available.
        /// </summary>
        [Reference]
        public IComponentModel ComponentModel { get; private set; }
        

        /// <summary> 
        /// Gets the <see cref="IAsyncServiceProvider"/> if available. 
        /// </summary> 
        [Reference]
        public IAsyncServiceProvider AsyncServiceProvider { get; private set; }

        /// <summary> 
        /// Gets the <see cref="IServiceProvider"/> if available. 
        /// </summary> 
        [Reference]
        public IServiceProvider SyncServiceProvider { get; private set; }

        /// <summary>
        /// Completes once, with this instance on success or with an exception on failure; any later
        /// TrySet call on it has no effect.
        /// </summary>
        [Reference]
        private readonly TaskCompletionSource<ServiceProviderFactory> initializeTaskCompletionSource = new TaskCompletionSource<ServiceProviderFactory>();

        public static Task SetServiceProviderAsync(
            IAsyncServiceProvider asyncServiceProvider, 
            IServiceProvider syncServiceProvider)
        {
            return instance.OnIdeInitializedCoreAsync(asyncServiceProvider, syncServiceProvider);
        }


        /// <summary>
        /// The providers are assigned before awaiting the component model, and the task completes
        /// only after that await, so awaiters see all three properties set. On failure the
        /// exception faults the waiting task and is also rethrown to the caller.
        /// </summary>
        private async Task OnIdeInitializedCoreAsync(
            [Required] IAsyncServiceProvider asyncServiceProvider, 
            [Required] IServiceProvider syncServiceProvider)
        {
            try
            {
                this.AsyncServiceProvider = asyncServiceProvider;
                this.SyncServiceProvider = syncServiceProvider;
                this.ComponentModel = await asyncServiceProvider.GetServiceSafelyAsync<SComponentModel, IComponentModel>();
                this.initializeTaskCompletionSource.TrySetResult(this);
            }
            catch (Exception ex)
            {
                this.initializeTaskCompletionSource.TrySetException(ex);
                throw;
            }
        }


        /// <summary>
        /// Gets an asynchronous task that when completed gives the instance of the 
        /// current class of the provider.
        /// </summary>
        /// <returns>Awaitable task with the service provider factory for execution on task completion.</returns>
        public static Task<ServiceProviderFactory> GetInitializedProviderAsync(CancellationToken cancellationToken)
        {
            return instance.GetInitializedServiceProviderCoreAsync(cancellationToken);
        }

        private Task<ServiceProviderFactory> GetInitializedServiceProviderCoreAsync(CancellationToken cancellationToken)
        {
            // A finished task is returned as is; otherwise WithCancellation lets this caller's
            // token end only its own wait, leaving the shared task pending for others.
            if (instance.initializeTaskCompletionSource.Task.IsCompleted)
            {
                return this.initializeTaskCompletionSource.Task;
            }
            else
            {
                return this.initializeTaskCompletionSource.Task.WithCancellation(cancellationToken);
            }
        }

        internal static void SignalError(Exception cause)
        {
            instance.SignalErrorImpl(cause);
        }

        private void SignalErrorImpl(Exception cause)
        {
            // The cause is wrapped in InitializationFailedException; if initialization already
            // succeeded or failed, this call changes nothing.
            this.initializeTaskCompletionSource.TrySetException(new InitializationFailedException(cause));
        }
    }
}
