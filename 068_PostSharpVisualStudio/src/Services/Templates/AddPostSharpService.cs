/*
 * Exported through MEF as the service that checks whether a project already references the
 * PostSharp NuGet package and, if it does not, installs it through a modal wizard. Both operations
 * ask the injected package service about the same dependency spec. Installation builds an install
 * process and a progress step, then shows them together in one wizard window.
 */
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.TemplateRepository;
using PostSharp.VisualStudio.Services.UpdateManagement;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.VisualStudio.View.Dialogs.Packages;
using PostSharp.VisualStudio.Utils;
using PostSharp.HQ.Wizard;
using PostSharp.HQ.Wizard.Progress;
using PostSharp.VisualStudio.Services.Business;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Interop;

namespace PostSharp.VisualStudio.Services.Templates
{
    [Export(typeof (IAddPostSharpService))]
    [Immutable]
    public class AddPostSharpService : IAddPostSharpService
    {
        private readonly IPackageService packageService;
        private readonly IOptionsService optionsService;

        /// <summary>
        /// MEF supplies both services, and the Required contracts reject null arguments.
        /// </summary>
        [ImportingConstructor]
        public AddPostSharpService([Required] IPackageService packageService, [Required] IOptionsService optionsService)
        {
            this.packageService = packageService;
            this.optionsService = optionsService;
        }

        public void AddPostSharp(Project project)
        {
            // check if project already has this package
            if (packageService.IsPackageInstalled(project, DependencySpec.NewPostSharpPackage))
            {
                // Returning early here keeps the wizard from opening when the package is already
                // present.
                return;
            }

            // create install process
            DTE service = ServiceProvider.GlobalProvider.GetService(typeof (SDTE)) as DTE;
            // Stays null when the DTE service or its solution is unavailable, and in that case
            // null is passed on to the install process.
            string solutionFolder = null;
            if (service != null && service.Solution != null)
            {
                solutionFolder = service.Solution.GetDirectorySafe();
            }

            InstallPackageProcess installProcess = new InstallPackageProcess(DependencySpec.NewPostSharpPackage, project, packageService, optionsService, solutionFolder);

            // Wraps the same install process so that it can report its progress, and it is placed
            // after the install step in the wizard.
            IWizardProcess progressTaskProcess = new ProgressProcess(installProcess, true, true);

            VsWizardWindow wizardWindow = new VsWizardWindow(new[]
                                                            {
                                                                installProcess,
                                                                progressTaskProcess
                                                            })
                                                                {
                                                                    Title = "Install PostSharp Package"
                                                                };
            // Blocks until the user closes the wizard.
            wizardWindow.ShowModal();
        }

        /// <summary>
        /// Makes the same check as the guard at the start of AddPostSharp.
        /// </summary>
        public bool IsPostSharpInstalled(Project project)
        {
            return packageService.IsPackageInstalled(project, DependencySpec.NewPostSharpPackage);
        }
    }
}
