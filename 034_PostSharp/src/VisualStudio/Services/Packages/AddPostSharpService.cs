/*
 * Checks whether the PostSharp package is in a Visual Studio project and, if not, installs it
 * through a modal wizard window. The overloads taking an EnvDTE Project look the project up in the
 * workspace service's solution model and hand the resulting PsProjectInfo to the matching
 * overload, which asks the package service about DependencySpec.NewPostSharpPackage.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using System;
using System.ComponentModel.Composition;
using VSLangProj;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Interop;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.View.Dialogs.Packages;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Export(typeof(IAddPostSharpInteropService))]
    [Immutable]
    public partial class AddPostSharpService : IAddPostSharpService, IAddPostSharpInteropService
    {
        [Reference] private IPackageService packageService;
        private IWorkspaceService workspaceService;

        public async Task AddPostSharpAsync([Required] Project project, CancellationToken cancellationToken)
        {
            var psSolution = await this.workspaceService.GetSolutionAsync(cancellationToken);
            // The lookup yields null for a project the solution model does not know, and such a
            // project is then silently skipped.
            var psProject = psSolution.Projects[project];

            if (psProject != null)
            {
                await this.AddPostSharpAsync(psProject, cancellationToken);
            }
        }

        public async Task AddPostSharpAsync([Required] PsProjectInfo project, CancellationToken cancellationToken)
        {
            // ReSharper disable once PossibleNullReferenceException
            IPackageService pkgService = this.packageService;

            // An already installed package ends the call without any window, so calling this again
            // after a successful install shows nothing.
            if (!await pkgService.IsPackageInstalledAsync(project, DependencySpec.NewPostSharpPackage, cancellationToken))
            {
                InstallPackageProcess installPackageProcess = new InstallPackageProcess(DependencySpec.NewPostSharpPackage, project, pkgService);
                var progressProcess = new PostSharp.Settings.Wizard.Progress.ProgressProcess(installPackageProcess, true, true);

                var dialog = new View.Dialogs.VsWizardWindow(installPackageProcess, progressProcess);
                dialog.Title = "Install PostSharp Package";

                // The task finishes only after the modal window is closed, and the wizard's
                // outcome is not read.
                dialog.ShowModal();
            }
        }

        public async Task<bool> IsPostSharpInstalledAsync([Required] Project project, CancellationToken cancellationToken)
        {
            var psSolution = await this.workspaceService.GetSolutionAsync(cancellationToken);

            // The type pattern also fails on null, so an unknown project reports false instead of
            // throwing.
            if (psSolution.Projects[project] is PsProjectInfo psProject)
            {
                return await this.IsPostSharpInstalledAsync(psProject, cancellationToken);
            }
            else
            {
                return false;
            }
        }

        public Task<bool> IsPostSharpInstalledAsync([Required] PsProjectInfo project, CancellationToken cancellationToken)
        {
            // The package service's task is returned as-is rather than awaited.
            return this.packageService.IsPackageInstalledAsync(project, DependencySpec.NewPostSharpPackage, cancellationToken);
        }
    }
}
