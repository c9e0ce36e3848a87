/*
 * Async wait for a process to exit that completes with its exit code. It returns at once if the
 * process has already exited. Otherwise it completes through the Exited event or through
 * cancellation, whichever comes first.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Contracts;

namespace PostSharp.Settings.Utilities
{
    public static class ProcessExtensions
    {
        public static Task<int> WaitForExitAsync( [Required] this Process process,
            CancellationToken cancellationToken
        )
        {
            // A process that has already exited needs no event subscription.
            if ( process.HasExited )
            {
                return Task.FromResult( process.ExitCode );
            }

            var source = new TaskCompletionSource<int>();
            
            if ( cancellationToken.CanBeCanceled )
            {
                // TrySetCanceled does nothing if the task has already finished.
                cancellationToken.Register( () => source.TrySetCanceled() );
            }

            // Declared before assignment so the lambda can unsubscribe itself.
            EventHandler? onExited = null;
            
            onExited = ( _, _ ) =>
                       {
                           process.Exited -= onExited;
                           source.TrySetResult( process.ExitCode );
                       };
            // Exited is raised only when EnableRaisingEvents is true, so it is set before the
            // handler is attached.
            process.EnableRaisingEvents = true;
            process.Exited += onExited;
            // Checked again because the process may exit between the first check and the
            // subscription, when the event would not reach the handler.
            if ( process.HasExited )
            {
                source.TrySetResult( process.ExitCode );
            }

            return source.Task;
        }
    }
}
