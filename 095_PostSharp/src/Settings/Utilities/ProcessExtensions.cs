using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Contracts;

namespace PostSharp.Settings.Utilities
{
    /// <summary>
    /// Extension methods for the <see cref="Process"/> class.
    /// </summary>
    public static class ProcessExtensions
    {
        /// <summary>
        /// Waits asynchronously and returns the exit code of a process. In contract to Process.WaitForExit() this methods
        /// does not lock a thread.
        /// </summary>
        /// <param name="process">The <see cref="Process"/> to wait for.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> which can be used to interrupt the waiting.</param>
        /// <returns>The exit code returned by the <paramref name="process"/>.</returns>
        public static Task<int> WaitForExitAsync([Required] this Process process,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (process.HasExited)
            {
                return Task.FromResult(process.ExitCode);
            }
            else
            {
                var source = new TaskCompletionSource<int>();
                if (cancellationToken.CanBeCanceled)
                    cancellationToken.Register(() => source.TrySetCanceled());

                EventHandler onExited = null;
                onExited = (sender, eventArgs) =>
                {
                    process.Exited -= onExited;
                    source.TrySetResult(process.ExitCode);
                };

                // enable raising events because Process does not raise events by default
                process.EnableRaisingEvents = true;

                process.Exited += onExited;

                // the Process.Exited event might already have fired if the process finished
                // before Process.EnableRaisingEvents was set to true.
                if (process.HasExited)
                    source.TrySetResult(process.ExitCode);

                return source.Task;
            }
        }
    }
}
