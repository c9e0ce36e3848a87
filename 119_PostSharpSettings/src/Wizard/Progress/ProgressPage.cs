/*
 * Runs a list of progress tasks one at a time, showing each task's caption and status, then moves
 * the wizard to its next page. On the first activation the page loads the task list. Each task's
 * completion continuation starts the next task, and `taskIndex` tracks the position in the list.
 * Failures branch to an error page, and cancelling the page's token ends the run by closing the
 * wizard.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.ErrorHandling;
using PostSharp.Settings.Wizard;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Settings.Wizard.Progress
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class ProgressPage : WizardPage, IProgressTaskObserver
    {
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private ImmutableList<IProgressTask> tasks;

        [Reference] private readonly ProgressProcess process;
        private bool taskStarted;
        [Reference] private IProgressTask currentProgressTask;
        private int taskIndex;

        [Reference] readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public override async Task OnActivatedAsync()
        {
            // Guards against reloading and restarting the tasks when the page is activated again,
            // for example after returning from a branch.
            if (!this.taskStarted)
            {
                this.tasks = (await this.process.GetTasksAsync(true, ApplicationClosingCancellation.Token)).ToImmutableList();
                // This await covers only starting the first task, not finishing it; the rest of
                // the run continues through continuations.
                await StartNextTaskAsync();
                await base.OnActivatedAsync();
            }
        }

        private async Task StartNextTaskAsync()
        {
            this.taskStarted = true;

            // An empty task list, or one whose tasks have all run, goes straight to the next
            // wizard page.
            if (this.taskIndex < this.tasks.Count)
            {
                var task = this.tasks[this.taskIndex];
                // The index is advanced before the task runs, so the completion handler's call
                // picks up the following task.
                this.taskIndex++;

                this.currentProgressTask = task;
                this.operationLabel.Content = task.Caption;
                this.CancelButtonEnabled = true;
                Task t = null;
                try
                {
                    // If the task throws `OperationCanceledException` before returning a `Task`,
                    // `t` stays null and no continuation is attached.
                    t = task.ExecuteAsync(this, this.cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (UserException e)
                {
                    var errorSeverity = await ReportError(e);
                    if (errorSeverity == ErrorSeverity.Recoverable)
                        t = Task.CompletedTask;
                }
                catch (Exception ex)
                {
                    // Other synchronous throws become a faulted task, so they go through the same
                    // completion path as asynchronous failures.
                    t = Task.FromException(ex);
                }

                // `[Dispatched]` on the handler brings the continuation back onto the page's
                // thread.
                t?.ContinueWith(this.OnTaskCompletedAsync);
                t = null;
            }
            else
            {
                await Controller.GoToNextPageAsync();
            }
        }

        private async Task<ErrorSeverity> ReportError(params Exception[] exceptions)
        {
            await Controller.BranchAsync(new IWizardPart[]
            {
                new ErrorPage(Controller, exceptions.ToArray())
            });
            return ErrorSeverity.Fatal;
        }

        enum ErrorSeverity
        {
            Fatal,
            Recoverable
        }

        public override Task OnCancelAsync()
        {
            // If we are in progress operation, just try to cancel it.

            if (this.currentProgressTask != null)
            {
                // All tasks share this token source, so once it is cancelled, any later task also
                // receives a cancelled token.
                this.cancellationTokenSource.Cancel();
            }

            return Task.CompletedTask;
        }

        [Dispatched]
        private async Task OnTaskCompletedAsync(Task t)
        {
            if (t.Exception != null)
            {
                TraceUtility.TraceWarning(t.Exception.ToString());

                // Each inner exception is offered to the packager on its own, before the unwrapped
                // set is shown on the error page.
                foreach (var e in t.Exception.InnerExceptions)
                {
                    if (SettingsServices.Instance.ExceptionPackager.ShouldReportException(e))
                        SettingsServices.Instance.ExceptionPackager.ReportException(e);
                }

                var errorSeverity = await this.ReportError(
                    t.Exception.InnerExceptions.SelectMany(ExceptionHandler.UnwrapException).ToArray());

                if (errorSeverity == ErrorSeverity.Recoverable)
                {
                    await this.StartNextTaskAsync();
                }
            }
            else if (t.IsCanceled)
            {
                // A cancelled task closes the whole wizard rather than moving to the next task.
                await this.Controller.CloseAsync(false);
            }
            else
            {
                await this.StartNextTaskAsync();
            }
        }

        [Dispatched]
        void IProgressTaskObserver.SetStatusText(string status)
        {
            // Task code may call this observer from another thread; `[Dispatched]` marshals the
            // label update back.
            this.operationLabel.Content = status;
        }
    }
}
