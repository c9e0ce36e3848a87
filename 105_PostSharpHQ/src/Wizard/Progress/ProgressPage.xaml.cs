/*
 * Runs a wizard's progress tasks strictly one after another, showing each task's caption and then
 * any status text it reports. OnActivated takes the task list once and starts the first task. Each
 * task's completion comes back through OnTaskCompleted, which starts the next task, closes the
 * wizard on cancellation, or branches to an error page on failure. All tasks share one
 * cancellation token source, which OnCancel signals.
 */
using System.Linq;
using System.Threading.Tasks;

namespace PostSharp.HQ.Wizard.Progress
{
    using System;
    using System.Collections.Immutable;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Contracts;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.Sdk;
    using PostSharp.Sdk.User;

    /// <summary>
    /// Interaction logic for ProgressPage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class ProgressPage : WizardPage, IProgressTaskObserver
    {
        // ReSharper disable FieldCanBeMadeReadOnly.Local

        // Do not decorate this field with [Child] because it would add this page
        // in tree to itself during the initialization.
        [Reference] readonly ProgressProcess process;

        /// <summary>
        /// Set by the first StartNextTask call, so a later activation of this page does not take
        /// the task list again or restart the tasks.
        /// </summary>
        bool taskStarted;

        [Reference] readonly CancellationTokenSource cancellationTokenSource;

        [Reference] IProgressTask currentProgressTask;

        [Child( ItemsRelationship = RelationshipKind.Reference )] ImmutableList<IProgressTask> tasks;

        /// <summary>
        /// Index of the next task to start; it is advanced before that task runs.
        /// </summary>
        int taskIndex;

        // ReSharper restore FieldCanBeMadeReadOnly.Local

        [Reference]
        public Exception Exception { get; private set; }

        public override void OnActivated()
        {
            try
            {
                if ( this.taskStarted )
                {
                    return;
                }

                // Enumerate tasks in a strict AND exclusive way to avoid race conditions
                // if the collection were modified.
                this.tasks = this.process.GetTasks( true ).ToImmutableList();

                this.StartNextTask();

                // Reached only on the first activation, because the guard above returns earlier on
                // later ones.
                base.OnActivated();
            }
            catch ( Exception e )
            {
                HQExceptionHandler.ExitWithException( e );
            }
        }


        void StartNextTask()
        {
            this.taskStarted = true;

            // Once the index reaches tasks.Count, the wizard moves on to the next page; an empty
            // task list goes there at once.
            if ( this.taskIndex < this.tasks.Count )
            {
                IProgressTask task = this.tasks[this.taskIndex];
                this.taskIndex++;

                this.currentProgressTask = task;

                this.OperationLabel.Content = task.Caption;

                this.CancelButtonEnabled = true;

                try
                {
                    // If Execute throws before returning a task, an OperationCanceledException is
                    // caught and nothing further is started here, while a UserException's message
                    // is shown on an error page.
                    Task executionTask = task.Execute( this, this.cancellationTokenSource.Token );

                    // The continuation may run on another thread; [Dispatched] on OnTaskCompleted
                    // brings it back to this page's thread, as [ThreadAffine] requires.
                    executionTask.ContinueWith( this.OnTaskCompleted );
                }
                catch ( OperationCanceledException )
                {
                }
                catch ( UserException exception )
                {
                    this.Controller.Branch( new ErrorPage( this.Controller, exception.Message ) );
                }
            }
            else
            {
                this.Controller.GoToNextPage();
            }
        }


        public override void OnCancel()
        {
            // The token is signalled only once a task has been started.
            if ( this.currentProgressTask != null )
            {
                this.cancellationTokenSource.Cancel();
            }
        }

        [Dispatched]
        void OnTaskCompleted( Task t )
        {
            // Faults are checked before cancellation, so a faulted task always goes to the error
            // page.
            if ( t.Exception != null )
            {
                TraceUtility.TraceWarning( t.Exception.ToString() );

                foreach ( System.Exception exception in t.Exception.InnerExceptions )
                {
                    if ( ExceptionPackager.ShouldReportException( exception ) )
                    {
                        ExceptionPackager.ReportException( exception );
                    }
                }

                // Each inner exception is unwrapped into one or more exceptions, and the error
                // page lists all their messages.
                this.Controller.Branch(
                    new ErrorPage(
                        this.Controller,
                        t.Exception.InnerExceptions.SelectMany( ExceptionHandler.UnwrapException )
                            .Select( e => e.Message )
                            .ToArray() ) );
            }
            else if ( t.IsCanceled )
            {
                this.Controller.Close( false );
            }
            else
            {
                // Success chains straight into the next task.
                this.StartNextTask();
            }
        }

        [Dispatched]
        void IProgressTaskObserver.SetStatusText( string status )
        {
            // Dispatched because a task may report status from any thread.
            this.OperationLabel.Content = status;
        }
    }
}
