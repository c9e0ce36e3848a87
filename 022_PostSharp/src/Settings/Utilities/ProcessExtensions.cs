using System;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Patterns.Contracts;
using PostSharp.Reflection;

namespace PostSharp.Settings.Utilities
{
    public static class ProcessExtensions
    {
        public static Task<int> WaitForExitAsync([Required] this System.Diagnostics.Process process, 
            CancellationToken cancellationToken)
        {
            if (process.HasExited)
            {
                return Task.FromResult(process.ExitCode);
            }

            var source = new TaskCompletionSource<int>();

            if (cancellationToken.CanBeCanceled)
            {
                cancellationToken.Register(() => source.TrySetCanceled());
            }

            EventHandler onExited = null;
            onExited = (sender, eventArgs) =>
            {
                // Avoid multiple non-cancellation thread callbacks to the source.
                process.Exited -= onExited;
                
                source.TrySetResult(process.ExitCode);
            };

            process.EnableRaisingEvents = true;
            process.Exited += onExited;
            if (process.HasExited)
            {
                // Previous registration was too late (race), but we know that the task is not yet canceled - we
                // haven't exited CancellationToken.Register() yet.
                source.TrySetResult(process.ExitCode);
            }
            return source.Task;
        }
    }
}
