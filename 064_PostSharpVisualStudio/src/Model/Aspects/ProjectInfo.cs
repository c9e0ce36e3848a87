/*
 * Groups the aspect targets found in one project so they can be dropped together. Clear unloads
 * each target, which cascades to its instance, aspect class, join points and advices, and then
 * empties the list. Unload also removes the project from its solution.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace PostSharp.VisualStudio.Model.Aspects
{
    class ProjectInfo
    {
        private readonly AspectTargetInfoCollection aspectTargets = new AspectTargetInfoCollection();

        public ProjectInfo(SolutionInfo solution, string projectName)
        {
            Solution = solution;
            ProjectName = projectName;
        }

        public SolutionInfo Solution { get; private set; }

        public string ProjectName { get; private set; }

        public AspectTargetInfoCollection AspectTargets
        {
            get { return this.aspectTargets; }
        }


        public void Clear()
        {
            Trace.TraceInformation("Clearing project {0}.", ProjectName);


            // Enumerating while unloading works because AspectTargetInfo.Unload removes the target
            // from its instance's Targets, not from this list, which is emptied only afterwards.
            foreach (AspectTargetInfo aspectTargetInfo in this.aspectTargets)
            {
                aspectTargetInfo.Unload();
            }
            this.aspectTargets.Clear();            
        }

        public void Unload()
        {
            Trace.TraceInformation("Unloading project {0}.", ProjectName);
            Clear();
            Solution.Projects.Remove( this );
        }
    }


    class ProjectInfoCollection : System.Collections.ObjectModel.Collection<ProjectInfo>
    {
    }
}
