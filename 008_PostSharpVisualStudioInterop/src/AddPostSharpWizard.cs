/*
 * Template wizard that, after a project or project item is generated, asks an MEF-imported service
 * to add PostSharp to the target project. The Service property fills the field on first use from
 * the global component model. The other wizard callbacks do nothing, and every file is kept.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using EnvDTE;
using Microsoft.VisualStudio.TemplateWizard;
using Microsoft.VisualStudio.Shell;

namespace PostSharp.VisualStudio.Interop
{
    public class AddPostSharpWizard : IWizard
    {
        [Import] private IAddPostSharpInteropService service;

        private IAddPostSharpInteropService Service
        {
            get
            {
                // Imports are satisfied only while the field is still null, so composition
                // normally runs once per wizard instance.
                if (this.service == null)
                {
                    var componentModel =
                        (Microsoft.VisualStudio.ComponentModelHost.IComponentModel)
                        ServiceProvider.GlobalProvider.GetService(
                            typeof(Microsoft.VisualStudio.ComponentModelHost.SComponentModel));
                    componentModel.DefaultCompositionService.SatisfyImportsOnce(this);
                }

                return this.service;
            }
        }

        public void RunStarted( object automationObject, Dictionary<string, string> replacementsDictionary,
                                WizardRunKind runKind, object[] customParams )
        {
        }

        public void ProjectFinishedGenerating( Project project )
        {
            Service.AddPostSharpAsync( project, CancellationToken.None );
        }

        public void ProjectItemFinishedGenerating( ProjectItem projectItem )
        {
            // For an item template, the target is the project that owns the new item.
            Service.AddPostSharpAsync( projectItem.ContainingProject, CancellationToken.None );
        }

        public bool ShouldAddProjectItem( string filePath )
        {
            return true;
        }

        public void BeforeOpeningFile( ProjectItem projectItem )
        {
        }

        public void RunFinished()
        {
        }
    }
}
