/*
 * Exposes the solution model by delegating each member to the SolutionWatcher passed to the
 * constructor, keeping no state of its own.
 */
using EnvDTE;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.DataSources;
using SolutionInfo = PostSharp.VisualStudio.Model.Aspects.SolutionInfo;


namespace PostSharp.VisualStudio.Services
{
#pragma warning disable 1591
    internal class ModelService : IModelService
    {
        private readonly SolutionWatcher solutionWatcher;
        
#pragma warning restore 1591


        public ModelService(SolutionWatcher solutionWatcher)
        {
            this.solutionWatcher = solutionWatcher;
        }


        /// <summary>
        /// The two watcher steps run in this order: the project list is synchronized first, and
        /// only then is a refresh scheduled.
        /// </summary>
        public void Refresh()
        {
            this.solutionWatcher.SynchronizeProjectList();
            this.solutionWatcher.ScheduleRefresh();
        }


        public SolutionInfo Solution
        {
            get
            {
                return this.solutionWatcher.Solution;
            }
        }


        /// <summary>
        /// Project lookup is left to the watcher, including what is returned when no project
        /// matches.
        /// </summary>
        public Project FindProject(DeclarationInfo declarationInfo)
        {
            return this.solutionWatcher.FindProject(declarationInfo);
        }
    }
}
