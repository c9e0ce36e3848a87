/*
 * Exported through MEF, it reports whether a project has the PostSharp package and installs it
 * interactively through a modal wizard. Both methods ask the injected package service about the
 * same DependencySpec.NewPostSharpPackage.
 */
using EnvDTE;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Interop;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.View.Dialogs;
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.View.Dialogs.Packages;
using PostSharp.Settings.Wizard.Progress;

namespace PostSharp.VisualStudio.Services.Templates
{
    [Immutable]
    [Export(typeof(IAddPostSharpService))]
    public class AddPostSharpService : IAddPostSharpService
    {
        [Reference] private readonly IPackageService packageService;

        [ImportingConstructor]
        public AddPostSharpService([Required] IPackageService packageService)
        {
            this.packageService = packageService;
        }

        public void AddPostSharp(Project project)
        {
            // Returning early when the package is already present means no wizard window is
            // opened.
            if (this.packageService.IsPackageInstalled(project, DependencySpec.NewPostSharpPackage))
            {
                return;
            }
            
            InstallPackageProcess installPackageProcess =
                new InstallPackageProcess(DependencySpec.NewPostSharpPackage, project, packageService);

            // The same InstallPackageProcess object is passed as the progress task provider, so
            // the wizard step and the progress step both act on one installation.
            IWizardProcess applyPackageChanges = new ProgressProcess((IProgressTaskProvider) installPackageProcess, true, true);

            VsWizardWindow window = new VsWizardWindow(installPackageProcess, applyPackageChanges);
            window.Title = "Install PostSharp Package";
            // ShowModal blocks until the user closes the wizard.
            window.ShowModal();
        }

        public bool IsPostSharpInstalled(Project project)
        {
            return this.packageService.IsPackageInstalled (project, DependencySpec.NewPostSharpPackage);
        }
    }
}
