/*
 * Exposes the solution model by delegating every member to the SolutionWatcher passed in at
 * construction. These members are the current solution, project lookup for a declaration, and a
 * refresh that resynchronizes the project list before scheduling the refresh.
 */
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Model.Code;
using EnvDTE;
using PostSharp.VisualStudio.Model.Aspects;

namespace PostSharp.VisualStudio.Services
{
    internal class ModelService : IModelService
    {
        private readonly SolutionWatcher solutionWatcher;

        public ModelService(SolutionWatcher solutionWatcher)
        {
            this.solutionWatcher = solutionWatcher;
        }


        public void Refresh()
        {
            this.solutionWatcher.SynchronizeProjectList();
            this.solutionWatcher.ScheduleRefresh();
        }

        public SolutionInfo Solution
        {
            get { return this.solutionWatcher.Solution;

            }
        }

        public Project FindProject(DeclarationInfo declarationInfo)
        {
            return this.solutionWatcher.FindProject(declarationInfo);
        }
    }
}
