/*
 * Lets a solution-wide process receive a list of EnvDTE projects.
 */
using System.Collections.Generic;
using EnvDTE;

namespace PostSharp.VisualStudio.View.Dialogs
{ 
    public interface ISolutionLevelProcess
    {
        void SelectProjects( IList<Project> projects );
    }
}
