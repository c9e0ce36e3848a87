/*
 * Represents one Visual Studio project in a selection dialog. It pairs the EnvDTE project with its
 * name and two settable flags: whether the project is selected, and whether that selection may be
 * changed.
 */
namespace PostSharp.VisualStudio.View.Dialogs
{
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using System.Diagnostics.CodeAnalysis;
    using EnvDtProject = EnvDTE.Project;

    [HasInherited]
    [ThreadAffine]
    public class ProjectModel
    {
        public ProjectModel(
            EnvDtProject project,
            bool isSelected,
            bool selectionEnabled)
        {
            this.Project = project;
            // The name is copied once here, so a later rename of the project is not seen by this
            // model.
            this.ProjectName = project.Name;
            this.IsSelected = isSelected;
            this.SelectionEnabled = selectionEnabled;
        }

        [Reference]
        public EnvDtProject Project { get; private set; }

        public bool IsSelected { get; set; }


        public bool SelectionEnabled { get; set; }

        public string ProjectName { get; private set; }
    }
}
