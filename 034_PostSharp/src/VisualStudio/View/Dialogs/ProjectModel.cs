/*
 * Holds one project row for a dialog: the project, whether it is checked, and whether checking may
 * change.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.View.Dialogs
{
    [ThreadAffine]
    public class ProjectModel
    {
        /// <summary>
        /// [Reference] marks the project as pointed to, not owned as a child object in the
        /// PostSharp model.
        /// </summary>
        [Reference]
        public PsProjectInfo Project { get; private set; }

        public bool IsSelected { get; set; }

        public bool SelectionEnabled { get; set; }

        public string ProjectName => Project.Name;

        public ProjectModel(PsProjectInfo project, bool isSelected, bool selectionEnabled) {
            Project = project;
            IsSelected = isSelected;
            SelectionEnabled = selectionEnabled;
        }
    }
}
