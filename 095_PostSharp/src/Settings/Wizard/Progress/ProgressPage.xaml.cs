/*
 * Runs the process's progress tasks one at a time, showing each task's caption and any status text
 * it reports. Each task's returned Task is chained to a completion handler that is dispatched back
 * to the page's thread. A fault branches to an error page, a cancellation closes the wizard, and a
 * success starts the next task. Once every task has run, the wizard moves to its next page.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Sdk;
using PostSharp.Sdk.User;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard.Progress
{
    /// <summary>
    /// Logique d'interaction pour ProgressPage.xaml
    /// </summary>
    [ThreadAffine]
    [NotifyPropertyChanged]
    public partial class ProgressPage : WizardPage, IProgressTaskObserver
    {
        [Reference] private readonly ProgressProcess process;
        /// <summary>
        /// Set on the first start so that activating the page again does not rebuild the list or
        /// rerun tasks.
        /// </summary>
        private bool taskStarted;

        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private ImmutableList<IProgressTask> tasks;

        [Reference] private IProgressTask currentProgressTask;

        /// <summary>
        /// Index of the next task to run, not the current one.
        /// </summary>
        private int taskIndex;

        [Reference] private readonly CancellationTokenSource cancellationTokenSource;

      

        [Reference]
        public Exception Exception { get; private set; }

        public override void OnActivated()
        {
            if ( !this.taskStarted )
            {
                this.tasks = this.process.GetTasks( true ).ToImmutableList();
                this.StartNextTask();
                base.OnActivated();
            }
        }

        private void StartNextTask()
        {
            this.taskStarted = true;
            if ( this.taskIndex < this.tasks.Count )
            {
                var task = this.tasks[this.taskIndex];
                // Incremented before execution, so the completion handler's StartNextTask picks
                // the following task. With three tasks the index goes 0→1→2→3, and then 3 == Count
                // leads to GoToNextPage.
                this.taskIndex++;

                this.currentProgressTask = task;
                this.OperationLabel.Content = task.Caption;
                CancelButtonEnabled = true;

                // Exceptions thrown synchronously by Execute are sorted here. A cancellation or a
                // UserException leaves t null, so no continuation is attached. Any other exception
                // becomes a faulted task and follows the same path as an asynchronous failure.
                Task t = null;
                try
                {
                    t = task.Execute( this, cancellationTokenSource.Token );
                }
                catch ( OperationCanceledException )
                {
                    // Do nothing.
                }
                catch ( UserException ex )
                {
                    this.Controller.Branch( new ErrorPage( this.Controller, ex.Message ) );
                }
                catch ( Exception ex )
                {
                    t = Task.FromException( ex );
                }

                if ( t != null )
                {
                    // The continuation may run off the UI thread; OnTaskCompleted is [Dispatched]
                    // to marshal it back.
                    t.ContinueWith( this.OnTaskCompleted );
                }
            }
            else
            {
                this.Controller.GoToNextPage();
            }
        }

        public override void OnCancel()
        {
            // Cancelling is only requested once a task has been started.
            if ( this.currentProgressTask != null )
            {
                cancellationTokenSource.Cancel();
            }
        }

        [Dispatched]
        private void OnTaskCompleted( Task t )
        {
            if ( t.Exception != null )
            {
                TraceUtility.TraceWarning( t.Exception.ToString() );

                foreach ( var exception in t.Exception.InnerExceptions )
                {
                    if ( ExceptionPackager.ShouldReportException( exception ) )
                    {
                        ExceptionPackager.ReportException( exception );
                    }
                }

                // Each inner exception is unwrapped into its own exceptions, and their messages
                // are all shown together.
                this.Controller.Branch(
                    new ErrorPage(
                        this.Controller,
                        t.Exception.InnerExceptions.SelectMany( ExceptionHandler.UnwrapException ).Select( e => e.Message )
                         .ToArray() ) );
            }
            else if ( t.IsCanceled )
            {
                this.Controller.Close( false );
            }
            else
            {
                this.StartNextTask();
            }
        }

        [Dispatched]
        void IProgressTaskObserver.SetStatusText( string status )
        {
            this.OperationLabel.Content = status;
        }
    }
}
