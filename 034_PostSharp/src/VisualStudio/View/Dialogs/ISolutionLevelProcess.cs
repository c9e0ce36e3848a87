/*
 * A solution-level process that receives the list of selected projects.
 */
using System.Collections.Generic;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.View.Dialogs;

public interface ISolutionLevelProcess
{
    void SelectProjects(IList<PsProjectInfo> projects);
}
