/*
 * Adds the new PostSharp package to a project and reports the outcome in a modal wizard window. If
 * the NuGet service is unavailable, the window shows only an error page. If the package is already
 * referenced, the method returns without showing anything. Otherwise a single install task runs
 * inside a progress process.
 */
using EnvDTE;
using PostSharp.HQ.Wizard;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Interop;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View.Dialogs;
using System;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Templates.Wizard
{
    [Export(typeof(IAddPostSharpService))]
    [Immutable]
    public class AddPostSharpService : IAddPostSharpService
    {
        [Reference]
        private readonly INuGetService nuGetService;

        [ImportingConstructor]
        protected AddPostSharpService(INuGetService nuGetService)
        {
            this.nuGetService = nuGetService;
        }

        public void AddPostSharp(Project project)
        {
            IWizardProcess wizardProcess;
            if (!nuGetService.IsServiceAvailable)
            {
                wizardProcess = new BasicWizardProcess(new IWizardPart[] { new PostSharp.HQ.Wizard.Progress.ErrorPage(null, new string[] { "NuGet Package Manager 2.2 or later must be installed." }) });
            }
            else
            {
                // Returning here means no window opens, so adding to a project that already has
                // the package is a silent no-op.
                if (project.IsLibraryReferenced(DependencySpec.NewPostSharpPackage))
                {
                    return;
                }

                var installTask = nuGetService.CreateInstallPackageTask(project, DependencySpec.NewPostSharpPackage);
                wizardProcess = new PostSharp.HQ.Wizard.Progress.ProgressProcess(new PostSharp.HQ.Wizard.Progress.ProgressTaskCollection(new[] { installTask }), false, false);
            }
            // Both the error path and the install path end here, and ShowModal blocks until the
            // window closes.
            new VsWizardWindow(new[] { wizardProcess }) { Title = "Installing PostSharp Package" }.ShowModal();
        }
    }
}
