/*
 * Runs the wizard's progress tasks one at a time and shows each task's caption and status on the
 * page. OnActivatedAsync loads the task list once and starts the first task. Each task's
 * completion is continued into OnTaskCompletedAsync, which starts the next task, so the chain
 * advances one task at a time. Errors go through ReportError, which either records them and lets
 * the chain go on, or branches to an ErrorPage and stops. When the list runs out, the page
 * branches to an ErrorPage with any recorded errors, or otherwise moves to the next page.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;
using PostSharp.Sdk.User;
using PostSharp.Settings.Vsx;

namespace PostSharp.Settings.Wizard.Progress
{
    /// <summary>
    /// This page displays progress information.
    /// </summary>
    [ThreadAffine] 
    [NotifyPropertyChanged]
    public partial class ProgressPage : WizardPage, IProgressTaskObserver
    {
        [Reference] private readonly ProgressProcess process;
        /// <summary>
        /// Set by the first StartNextTaskAsync call, so a later activation of the page does not
        /// reload the tasks or restart them.
        /// </summary>
        private bool taskStarted;
        /// <summary>
        /// Index of the next task to start. It is incremented before the task runs, so with three
        /// tasks it reaches 3 after the last one starts.
        /// </summary>
        private int taskIndex;
        /// <summary>
        /// One source is shared by every task, so a single cancel reaches whichever task is
        /// running.
        /// </summary>
        [Reference] private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public override async Task OnActivatedAsync()
        {
            if (!this.taskStarted)
            {
                // The base activation is awaited only after the first task has been started, not
                // after it finishes.
                this.tasks = (await this.process.GetTasksAsync(true, CancellationToken.None)).ToImmutableList();

                await this.StartNextTaskAsync();
                await base.OnActivatedAsync();
            }
        }

        private async Task StartNextTaskAsync()
        {
            this.taskStarted = true;

            if (this.taskIndex < this.tasks.Count)
            {
                IProgressTask progressTask = this.tasks[this.taskIndex];
                this.taskIndex++;
                this.currentProgressTask = progressTask;

                this.OperationLabel.Content = progressTask.Caption;

                this.CancelButtonEnabled = true;

                Task completionTask;
                try
                {
                    
                    // Once any error has been recorded, only BaseInstallVsxTask tasks still
                    // execute. Other tasks count as already completed, so the chain still reaches
                    // the end of the list.
                    if (this.exceptionsRecoveredFrom.Count == 0 || progressTask is BaseInstallVsxTask)
                    {
                        completionTask = progressTask.ExecuteAsync(this, this.cancellationTokenSource.Token);
                    }
                    else
                    {
                        completionTask = Task.CompletedTask;
                    }
                }
                catch (OperationCanceledException)
                {
                    // A null task gets no continuation, so the chain stops here and the wizard is
                    // not closed.
                    completionTask = null;
                }
                catch (UserException exception)
                {
                    if (await this.ReportError(exception) == ErrorSeverity.Recoverable)
                    {
                        // The error is recoverable, continue to next task.
                        completionTask = Task.CompletedTask;
                    }
                    else
                    {
                        // ReportError has already branched to the error page, so the chain stops.
                        completionTask = null;
                    }
                }
                catch (Exception ex)
                {
                    // Synchronous failures are turned into a faulted task, so OnTaskCompletedAsync
                    // handles them the same way as asynchronous ones.
                    completionTask = Task.FromException(ex);
                }

                // The continuation is not awaited. It alone moves the chain on to the next task.
                completionTask?.ContinueWith(this.OnTaskCompletedAsync);
            }
            else
            {
                // Recorded errors come only from failures while a BaseInstallVsxTask was current.
                if (this.exceptionsRecoveredFrom.Any())
                {
                    await this.Controller.BranchAsync(new ErrorPage(this.Controller, this.exceptionsRecoveredFrom.ToArray()));
                }
                else
                {
                    await this.Controller.GoToNextPageAsync();
                }
            }
        }


        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableCollection<Exception> exceptionsRecoveredFrom { get; set; } = new AdvisableCollection<Exception>();

        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private ImmutableList<IProgressTask> tasks
        {
            get;
            set;
        }

        [Reference] private IProgressTask currentProgressTask;

        [Dispatched]
        private async Task OnTaskCompletedAsync( Task t )
        {

            // A faulted task has a non-null Exception, so the cancel branch is reached only by
            // tasks that were canceled without faulting.
            if (t.Exception != null)
            {
                TraceUtility.TraceWarning(t.Exception.ToString());

                // Report unwrapped exceptions.
                foreach (var e in t.Exception.InnerExceptions)
                {
                    // Don't report cancellation.
                    if (ExceptionPackager.ShouldReportException(e))
                    {
                        ExceptionPackager.ReportException(e);
                    }
                }

                // Inner exceptions are unwrapped and flattened, so the error page gets every
                // underlying exception.
                if (await this.ReportError(t.Exception.InnerExceptions.SelectMany(ExceptionHandler.UnwrapException).ToArray()) ==
                    ErrorSeverity.Recoverable)
                {
                    // If the error is not fatal, continue to the next task.
                    await this.StartNextTaskAsync();
                }
                else
                {
                    // If the error is fatal, quit.
                    return;
                }
            }
            else if (t.IsCanceled)
            {
                await this.Controller.CloseAsync(false);
            }
            else
            {
                await this.StartNextTaskAsync();
            }
        }

        private enum ErrorSeverity
        {
            Fatal,
            Recoverable
        }

        /// <summary>
        /// Decides from the current task, not from the exceptions. Failures during a
        /// BaseInstallVsxTask are kept for the final error page. Any other failure shows an error
        /// page right away.
        /// </summary>
        private async Task<ErrorSeverity> ReportError(params Exception[] exceptions)
        {
            // If the current task is the ending task, then any errors were
            // already recovered and we stay in this progress page.
            if (this.currentProgressTask is BaseInstallVsxTask)
            {
                this.exceptionsRecoveredFrom.AddRange(exceptions);
                return ErrorSeverity.Recoverable;
            }

            // If not, show an error page.
            await this.Controller.BranchAsync( new ErrorPage( this.Controller, exceptions.ToArray() ) );
            return ErrorSeverity.Fatal;
        }

        [Dispatched]
        void IProgressTaskObserver.SetStatusText( string status )
        {
            this.OperationLabel.Content = status;
        }

        public override Task OnCancelAsync()
        {
            // Before any task has started there is nothing to cancel, so the call does nothing.
            // Otherwise the running task sees the token and decides how to stop.
            if (this.currentProgressTask != null)
            {
                this.cancellationTokenSource.Cancel();
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
