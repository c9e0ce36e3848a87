// Stands in for the IDE's template-wizard contract (assembly Microsoft.VisualStudio.TemplateWizardInterface, not
// served as a package): the interface that the IDE's template engine calls on a wizard named in a template, and the
// kind of run it passes. Only the members that the wizards of this repository implement.
using System.Collections.Generic;
using EnvDTE;

namespace Microsoft.VisualStudio.TemplateWizard
{
    public enum WizardRunKind
    {
        AsNewItem = 1,
        AsNewProject = 2,
        AsMultiProject = 3
    }

    public interface IWizard
    {
        void RunStarted( object automationObject, Dictionary<string, string> replacementsDictionary, WizardRunKind runKind, object[] customParams );

        void ProjectFinishedGenerating( Project project );

        void ProjectItemFinishedGenerating( ProjectItem projectItem );

        bool ShouldAddProjectItem( string filePath );

        void BeforeOpeningFile( ProjectItem projectItem );

        void RunFinished();
    }
}
