/*
 * Runs the Visual Studio extension installation from the command line. A ProcessBuilder is passed
 * to the inherited Build step, which reports conditions through the builder's callbacks and queues
 * progress tasks. Run then executes the queued tasks one at a time, and CliObserver prints their
 * status text to the console. The builder's ExitCode starts at Success, and in this class only
 * MissingPrerequisite and SomeLockingProcesses change it, which stops the tasks from running. User
 * errors raised by a task are printed and turned into GeneralInstallVsxError.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE80;
using PostSharp.Patterns.Collections;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;

namespace PostSharp.Settings.Vsx
{
    [PostSharp.Patterns.Threading.ThreadAffine]
    class CliVsxProcess : VsxProcess
    {
        [PostSharp.Patterns.Model.Child]
        CliObserver observer = new CliObserver();

        public CliExitCodes Run(CancellationToken cancellationToken)
        {
            ProcessBuilder builder = new ProcessBuilder(this);
            this.Build( builder );

            // Tasks run only if no callback set a failure code; otherwise that code is returned
            // and the welcome-page setting is left alone.
            if (builder.Success)
            {
                foreach (IProgressTask task in builder.Tasks)
                {
                    // Checked before each task, so a cancellation between tasks ends the loop with
                    // OperationCanceledException instead of starting the next task.
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        // Wait blocks until the task finishes; a faulted task surfaces here as an
                        // AggregateException.
                        task.Execute(observer, cancellationToken).Wait(cancellationToken);
                    }
                    catch (AggregateException e)
                    {
                        var errors = ExceptionHandler.UnwrapException(e).ToArray();

                        // The messages are printed, one per line, only when every unwrapped error
                        // is a UserException; any other mix rethrows the original
                        // AggregateException unchanged.
                        if (errors.All(error => error is PostSharp.Sdk.UserException))
                        {
                            Console.WriteLine(
                                errors
                                .OfType<PostSharp.Sdk.UserException>().Select(userException => userException.Message)
                                .Aggregate((l,r) => l + Environment.NewLine + r));
                            return CliExitCodes.GeneralInstallVsxError;
                        }

                        throw;
                    }
                    catch (PostSharp.Sdk.UserException e)
                    {
                        Console.WriteLine(e.Message);
                        return CliExitCodes.GeneralInstallVsxError;
                    }
                }

                // Reached only after every queued task has completed without an error.
                SuppressWelcomePageForUpdates();
            }

            return builder.ExitCode;
        }

        private static void SuppressWelcomePageForUpdates()
        {
            PostSharp.Sdk.User.UserSettings.WelcomePageDisplayed = true;
        }

        [PostSharp.Patterns.Threading.Immutable]
        class CliObserver : IProgressTaskObserver
        {
            public void SetStatusText(string status)
            {
                Console.WriteLine(status);
            }
        }

        [PostSharp.Patterns.Threading.ThreadAffine]
        class ProcessBuilder : VsxProcess.IVsxProcessBuilder
        {
            [PostSharp.Patterns.Model.Child]
            readonly AdvisableCollection<IProgressTask> tasks;
            
            [PostSharp.Patterns.Model.Reference]
            readonly CliVsxProcess process;

            public ProcessBuilder( CliVsxProcess process )
            {
                this.process = process;
                this.ExitCode = CliExitCodes.Success;
                this.tasks = new AdvisableCollection<IProgressTask>();
            }

            public bool Success
            {
                // Derived from ExitCode, so setting any code other than Success is what marks the
                // builder as failed.
                get { return ExitCode == CliExitCodes.Success; }
            }

            [PostSharp.Patterns.Model.Child]
            public AdvisableCollection<IProgressTask> Tasks
            {
                get { return this.tasks; }
            }

            public CliExitCodes ExitCode { get; private set; }

            /// <summary>
            /// Informational callbacks like this one and SomeIneligiblePackages print a message but
            /// leave ExitCode at Success.
            /// </summary>
            public void NotRequired()
            {
                Console.WriteLine("All Visual Studio extensions are installed and up-to-date.");
            }

            public void SomeIneligiblePackages( string message )
            {
                Console.WriteLine( message );
            }

            public void MissingPrerequisite( string message )
            {
                Console.WriteLine( message );
                this.ExitCode = CliExitCodes.MissingPrerequisite;
            }

            /// <summary>
            /// Nothing is shown on the console for the welcome page or the summary.
            /// </summary>
            public void WelcomeWebPage()
            {
            }

            public void Summary()
            {
            }

            /// <summary>
            /// The failure code is set first, then the names of the owning process's
            /// LockingProcesses are listed, one per tab-indented line.
            /// </summary>
            public void SomeLockingProcesses()
            {
                this.ExitCode = CliExitCodes.LockingProcessDetected;
                
                Console.WriteLine( "Error: The following applications are preventing the Visual Studio Extension for PostSharp" );
                Console.WriteLine( "from being fully configured:" );
                
                foreach ( Process process in this.process.LockingProcesses )
                {
                    Console.WriteLine( "\t{0}", process.ProcessName );
                }

                Console.WriteLine( "Please, restart these processes to continue with installation." );
            }

            public void AddTask(IProgressTask task)
            {
                tasks.Add(task);
            }
        }
    }
}
