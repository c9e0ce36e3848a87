using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// The writing side of <see cref="IWorkspaceService"/>: the solution watcher publishes through it the solution it
    /// has loaded and the solution's life events.
    /// </summary>
    internal interface IWorkspacePublishingService
    {
        void SetRefreshing( bool isRefreshing, string reason );

        void OnSolutionOpened();

        void OnSolutionClosed();

        void OnSolutionUpdated();

        void SetSolution( PsSolutionInfo solution );
    }
}
