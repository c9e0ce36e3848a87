/*
 * Runs the Visual Studio extension setup from the console. BuildAsync is given a ProcessBuilder,
 * which turns each page request into console text or an exit code, and queues progress tasks
 * instead of showing them. If building ends with a success code, RunAsync runs the queued tasks in
 * order and prints their status through CliObserver. It then marks the welcome page as shown.
 * User-facing errors become an install error code; otherwise the builder's exit code is returned.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Sdk;
using PostSharp.Sdk.User;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Settings.Vsx
{
    internal class CliVsxProcess : VsxProcess
    {
        /// <summary>
        /// One observer is shared by every queued task, so all status text goes to the same
        /// console.
        /// </summary>
        [Child]
        private CliObserver observer = new CliObserver();

        public async Task<CliExitCodes> RunAsync( CancellationToken cancellationToken )
        {
            var builder = new ProcessBuilder( this );
            await this.BuildAsync( builder );

            if ( builder.Success )
            {
                foreach ( var task in builder.Tasks )
                {
                    // Cancellation is checked between tasks, and also inside the Wait below.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // Each task is blocked on until it finishes, so tasks never overlap. Wait
                        // wraps task faults in an AggregateException, and the filter below catches
                        // it only when every unwrapped inner exception is a UserException;
                        // anything else propagates.
                        task.ExecuteAsync( this.observer, cancellationToken ).Wait( cancellationToken );
                    }
                    catch ( AggregateException ae ) when ( ae.UnwrapException().All( e => e is UserException ) )
                    {
                        Console.WriteLine( ae.UnwrapException().OfType<UserException>().Select( e => e.Message ).Aggregate( ( l, r ) => l + Environment.NewLine + r ) );

                        return CliExitCodes.GeneralInstallVsxError;
                    }
                    catch ( UserException ue )
                    {
                        // A UserException that escapes without an AggregateException wrapper, such
                        // as one thrown by ExecuteAsync before it returns a task, ends the run the
                        // same way.
                        Console.WriteLine( ue.Message );

                        return CliExitCodes.GeneralInstallVsxError;
                    }
                }

                // Reached only when every task has completed; an early error return skips this.
                SuppressWelcomePageForUpdates();
            }

            // When building failed, this is the code set by a page method, for example
            // MissingPrerequisite.
            return builder.ExitCode;
        }

        private static void SuppressWelcomePageForUpdates()
        {
            UserSettings.VsxWelcomePageDisplayed = true;
        }

        [ThreadAffine]
        private class ProcessBuilder : VsxProcess.IVsxProcessBuilder
        {
            [Reference]
            private readonly CliVsxProcess process;

            private AdvisableCollection<IProgressTask> tasks;

            public bool Success
            {
                get
                {
                    // Any page method that changes ExitCode therefore stops the queued tasks from
                    // running.
                    return this.ExitCode == CliExitCodes.Success;
                }
            }

            [Child]
            public AdvisableCollection<IProgressTask> Tasks
            {
                get
                {
                    return this.tasks;
                }
            }

            public CliExitCodes ExitCode { get; private set; }

            public ProcessBuilder( CliVsxProcess process )
            {
                this.process = process;
                this.ExitCode = CliExitCodes.Success;
                this.tasks = new AdvisableCollection<IProgressTask>();
            }

            public Task AddNotRequiredPageAsync()
            {
                Console.WriteLine( "All Visual Studio extensions are installed and up-to-date." );
                return Task.CompletedTask;
            }

            /// <summary>
            /// Unlike a missing prerequisite, this only prints and leaves the exit code unchanged.
            /// </summary>
            public Task SomeIneligiblePackagesAsync( string message )
            {
                Console.WriteLine( message );
                return Task.CompletedTask;
            }

            public Task AddMissingPrerequisitePageAsync( string message )
            {
                Console.WriteLine( message );
                this.ExitCode = CliExitCodes.MissingPrerequisite;
                return Task.CompletedTask;
            }

            /// <summary>
            /// The exit code stays Success here, so the run reports success with whatever tasks
            /// were queued.
            /// </summary>
            public Task AddNoVisualStudioInstallationPageAsync()
            {
                Console.WriteLine( "No supported Visual Studio installation found on the machine." );
                return Task.CompletedTask;
            }

            /// <summary>
            /// The welcome and summary pages have no console form and do nothing.
            /// </summary>
            public Task AddWelcomeWebPageAsync()
            {
                return Task.CompletedTask;
            }

            public Task AddSummaryPageAsync()
            {
                return Task.CompletedTask;
            }

            public Task AddLockingProcessesPageAsync()
            {
                // The code is set before printing, so the run fails even though this is only a
                // report.
                this.ExitCode = CliExitCodes.LockingProcessDetected;
                Console.WriteLine( "Error: The following applications are preventing the Visual Studio Extension for PostSharp" );
                Console.WriteLine( "from being fully configured:" );

                // Lists the blocking processes that the owning CliVsxProcess holds.
                foreach ( Process process in this.process.LockingProcesses )
                {
                    Console.WriteLine( "\t{0}", process.ProcessName );
                }

                Console.WriteLine( "Please, restart these processes to continue with installation." );
                return Task.CompletedTask;
            }

            public Task AddTaskPageAsync( IProgressTask task )
            {
                // Tasks are only queued here; RunAsync executes them after building succeeds.
                this.Tasks.Add( task );
                return Task.CompletedTask;
            }
        }

        [Immutable]
        private class CliObserver : IProgressTaskObserver
        {
            public void SetStatusText( string status )
            {
                // Each status update is printed on its own line.
                Console.WriteLine( status );
            }
        }
    }
}
