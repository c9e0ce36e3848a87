/*
 * Holds the currently loaded solution and lets consumers read it, await it, or subscribe to open,
 * close and update events. A publisher uses the explicit IWorkspacePublishingService members to
 * set the solution and refreshing state and to raise those events. The solution is exposed both as
 * a property and as a task, which stays pending while no solution is set.
 */
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Threading;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    internal class WorkspaceService : IWorkspaceService, INotifyPropertyChanged, IWorkspacePublishingService
    {
        /// <summary>
        /// Completed when a non-null solution is published, and replaced whenever the solution is
        /// cleared or switched, so GetSolutionAsync returns the current or the next solution.
        /// </summary>
        private TaskCompletionSource<PsSolutionInfo> solutionTask = new TaskCompletionSource<PsSolutionInfo>();

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public PsSolutionInfo Solution { get; private set; }

        public Task<PsSolutionInfo> GetSolutionAsync(CancellationToken cancellationToken)
        {
            // The token cancels only this caller's wait, not the shared source.
            return this.solutionTask.Task.WithCancellation(cancellationToken);
        }

        public event EventHandler SolutionOpened;

        public event EventHandler SolutionClosed;

        public event EventHandler SolutionUpdated;

        public bool IsRefreshing { get; private set; }

        public string RefreshingReason { get; private set; }

        void IWorkspacePublishingService.SetRefreshing(bool isRefreshing, string reason)
        {
            this.IsRefreshing = isRefreshing;
            this.RefreshingReason = reason;
        }

        void IWorkspacePublishingService.OnSolutionOpened()
        {
            this.SolutionOpened?.Invoke(this, EventArgs.Empty);
        }

        void IWorkspacePublishingService.OnSolutionClosed()
        {
            this.SolutionClosed?.Invoke(this, EventArgs.Empty);
        }

        void IWorkspacePublishingService.OnSolutionUpdated()
        {
            this.SolutionUpdated?.Invoke(this, EventArgs.Empty);
        }

        void IWorkspacePublishingService.SetSolution(PsSolutionInfo solution)
        {
            // Publishing the same instance again does nothing, so the task is not reset.
            if (solution != this.Solution)
            {
                if (solution != null)
                {
                    // When switching from solution A to B, a fresh source is needed because a
                    // completed source cannot be set again. Tasks already handed out keep A.
                    if (this.Solution != null)
                    {
                        this.solutionTask = new TaskCompletionSource<PsSolutionInfo>();
                    }

                    this.Solution = solution;
                    this.solutionTask.TrySetResult(solution);
                }
                else
                {
                    this.Solution = null;
                    // After closing, GetSolutionAsync waits again until the next solution is
                    // published.
                    this.solutionTask = new TaskCompletionSource<PsSolutionInfo>();
                }
            }
        }
    }
}
