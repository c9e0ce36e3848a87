using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services.DataSources
{
    // The refresh that the quiet-period timer starts, and the project of a hierarchy that SolutionWatcher.ProjectListRefresh (034)
    // synchronises (in no part; written as .SyncProjectList finds or creates it).
    internal sealed partial class SolutionWatcher
    {
        partial void WireRefresh() => this.quietPeriodTimer.Tick += this.OnQuietPeriodElapsed;

        private async void OnQuietPeriodElapsed( object sender, EventArgs e )
        {
            await this.RefreshAndProfileAsync();
        }

        private async Task<PsProjectInfo> LoadProjectInfoAsync( IVsHierarchy projectVsHierarchy )
        {
            var projectInfo = this.Solution.Projects[new PsProjectId( projectVsHierarchy )];

            if ( projectInfo == null )
            {
                projectInfo = await PsProjectInfo.CreateAsync( projectVsHierarchy, this.Solution );
                projectInfo.Watcher = new ProjectWatcher( projectInfo, this );
                this.Solution.Projects.AddAndSignal( projectInfo );
            }

            return projectInfo;
        }
    }
}
