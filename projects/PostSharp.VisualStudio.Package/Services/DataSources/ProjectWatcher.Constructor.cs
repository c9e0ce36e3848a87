using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.DataSources
{
    // The constructor that no part of 034 holds (its caller is SolutionWatcher.SyncProjectList): the watcher listens to the project's
    // hierarchy and reads the project's active context. (The served interop gives no way to advise a shared project's
    // importing-project events, so the shared-assets cookie stays unset.)
    internal partial class ProjectWatcher
    {
        public ProjectWatcher( PsProjectInfo project, SolutionWatcher solutionWatcher )
        {
            this.Project = project;
            this.solutionWatcher = solutionWatcher;

            var hierarchy = project.VsHierarchy;

            if ( hierarchy.AdviseHierarchyEvents( this, out uint hierarchyCookie ) == 0 )
            {
                this.adviseHierarchyEventsCookie = new Cookie( hierarchyCookie, c => hierarchy.UnadviseHierarchyEvents( c ) );
            }

            this.RefreshActiveSharedProject();
            this.RefreshActiveMultiTargetingTarget();
        }

        private sealed class Cookie : EventsCookie
        {
            public Cookie( uint eventsCookie, System.Func<uint, int> unadviseAction ) : base( eventsCookie, unadviseAction )
            {
            }
        }
    }
}
