/*
 * Keeps a single process-wide holder for the Visual Studio service providers and component model,
 * and lets callers await the moment these become available. SetServiceProviderAsync stores both
 * providers, resolves the component model, then completes a shared task that
 * GetInitializedProviderAsync hands out. SignalError can fault that same task instead, so waiting
 * callers receive an InitializationFailedException.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace PostSharp.VisualStudio
{
    [Synchronized]
    public sealed class ServiceProviderFactory
    {
        /// <summary>
        /// The single object behind all static entry points; every piece of state lives on it.
        /// </summary>
        private static readonly ServiceProviderFactory instance = new ServiceProviderFactory();

        /// <summary>
        /// Settled at most once: because only TrySet calls are used, whichever of success, lookup
        /// failure or SignalError comes first wins, and later outcomes are dropped.
        /// </summary>
        [Reference]
        private readonly TaskCompletionSource<ServiceProviderFactory> initializeTaskCompletionSource =
            new TaskCompletionSource<ServiceProviderFactory>();

        [Reference]
        public IComponentModel ComponentModel { get; private set; }

        [Reference]
        public IAsyncServiceProvider AsyncServiceProvider { get; private set; }

        [Reference]
        public IServiceProvider SyncServiceProvider { get; private set; }

        public static Task SetServiceProviderAsync(IAsyncServiceProvider asyncServiceProvider,
            IServiceProvider syncServiceProvider)
        {
            return instance.OnIdeInitializedCoreAsync(asyncServiceProvider, syncServiceProvider);
        }

        private async Task OnIdeInitializedCoreAsync(
            [Required] IAsyncServiceProvider asyncServiceProvider,
            [Required] IServiceProvider syncServiceProvider)
        {
            // The providers are assigned before the component model lookup, so they stay set even
            // if that lookup throws.
            this.AsyncServiceProvider = asyncServiceProvider;
            this.SyncServiceProvider = syncServiceProvider;

            try
            {
                var componentModel = await asyncServiceProvider.GetServiceSafelyAsync<SComponentModel, IComponentModel>();
                this.ComponentModel = componentModel;
                this.initializeTaskCompletionSource.TrySetResult(this);
            }
            catch (Exception ex)
            {
                // Faults the shared task for waiting callers, then rethrows so the caller of
                // SetServiceProviderAsync also sees the failure.
                this.initializeTaskCompletionSource.TrySetException(ex);
                throw;
            }
        }

        public static Task<ServiceProviderFactory> GetInitializedProviderAsync(
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return instance.GetInitializedServiceProviderCoreAsync(cancellationToken);
        }

        private Task<ServiceProviderFactory> GetInitializedServiceProviderCoreAsync(CancellationToken cancellationToken)
        {
            // A default token can never be cancelled and a finished task needs no wrapper, so the
            // shared task is returned as is.
            if (cancellationToken == default(CancellationToken) || instance.initializeTaskCompletionSource.Task.IsCompleted)
                return this.initializeTaskCompletionSource.Task;

            // Cancelling here ends only this caller's wait; initialization itself continues and
            // other waiters are unaffected.
            return this.initializeTaskCompletionSource.Task.WithCancellation(cancellationToken);
        }

        internal static void SignalError(Exception cause)
        {
            instance.SignalErrorImpl(cause);
        }

        private void SignalErrorImpl(Exception cause)
        {
            // Wraps the cause so waiters can tell a signalled initialization failure apart from
            // other exceptions.
            this.initializeTaskCompletionSource.TrySetException(new InitializationFailedException(cause));
        }
    }

    public class InitializationFailedException : Exception
    {
        public InitializationFailedException(Exception cause)
            : base(
                "PostSharp package initialization failed. See inner exception for details.", cause)
        {
        }
    }
}
