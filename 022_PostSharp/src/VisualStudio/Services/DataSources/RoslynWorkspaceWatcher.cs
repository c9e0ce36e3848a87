/*
 * Forwards Roslyn workspace changes to a listener as per-project "changed" or "removed" calls.
 * Initialization subscribes to the workspace's change event. Starting the service waits for that,
 * then reports every project already in the current solution. Disposal unsubscribes only if
 * initialization happened.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.DataSources
{
    /// <summary>
    /// Watches a <see cref="VisualStudioWorkspace"/> and notifies the associated
    /// <see cref="IRoslynProjectEventsListener"/> when a project is modified or removed.
    /// </summary>
    [Synchronized]
    internal sealed class RoslynWorkspaceWatcher : AsyncInitializedObject, IAsyncAutoStartService
    {
        /// <summary>
        /// Receives every notification; it is used without a null check, so it must be set before
        /// initialization or start.
        /// </summary>
        private IRoslynProjectEventsListener EventsListener { get; set; }

        private VisualStudioWorkspace RoslynWorkspace { get; set; }

        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
            this.RoslynWorkspace.WorkspaceChanged += this.OnWorkspaceChanged;

            return Task.CompletedTask;
        }

        async Task IAsyncAutoStartService.StartServiceAsync(CancellationToken cancellationToken)
        {
            // Waiting first means the handler is already subscribed, so changes made after
            // CurrentSolution is read still reach the listener.
            await this.WhenInitializedAsync(cancellationToken);

            foreach (var project in this.RoslynWorkspace.CurrentSolution.Projects)
            {
                // Cancelling ends the sweep early; remaining projects are reported only when a
                // later workspace change names them.
                if (cancellationToken.IsCancellationRequested)
                    break;

                this.EventsListener.OnRoslynProjectChanged(project);
            }
        }

        private void OnWorkspaceChanged(object sender, WorkspaceChangeEventArgs e)
        {
#pragma warning disable VSTHRD010
            // Kinds not listed here, such as DocumentChanged or DocumentRemoved, produce no
            // notification.
            switch (e.Kind)
            {
                case WorkspaceChangeKind.SolutionChanged:
                case WorkspaceChangeKind.SolutionAdded:
                case WorkspaceChangeKind.SolutionReloaded:
                    foreach (var project in e.NewSolution.Projects)
                        this.EventsListener.OnRoslynProjectChanged(project);
                    break;
                case WorkspaceChangeKind.ProjectAdded:
                case WorkspaceChangeKind.ProjectReloaded:
                case WorkspaceChangeKind.ProjectChanged:
                case WorkspaceChangeKind.DocumentAdded:
                    // The project is looked up in NewSolution because it exists after the change.
                    var newProject = e.NewSolution.GetProject(e.ProjectId);
                    this.EventsListener.OnRoslynProjectChanged(newProject);
                    break;
                case WorkspaceChangeKind.ProjectRemoved:
                    // A removed project is gone from NewSolution, so OldSolution supplies the
                    // instance passed to the listener.
                    var oldProject = e.OldSolution.GetProject(e.ProjectId);
                    this.EventsListener.OnRoslynProjectRemoved(oldProject);
                    break;
                case WorkspaceChangeKind.SolutionRemoved:
                case WorkspaceChangeKind.SolutionCleared:
                    foreach (var project in e.OldSolution.Projects)
                        this.EventsListener.OnRoslynProjectRemoved(project);
                    break;
            }
#pragma warning restore VSTHRD010
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The handler is attached only in InitializeAsync, so without initialization there is
            // nothing to detach.
            if (disposing && this.IsInitialized)
            {
                this.RoslynWorkspace.WorkspaceChanged -= this.OnWorkspaceChanged;
            }
        }
    }
}
