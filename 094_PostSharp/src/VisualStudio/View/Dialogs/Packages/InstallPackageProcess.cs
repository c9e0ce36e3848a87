/*
 * Drives a package-installation wizard: it decides whether the user must pick an installation
 * method, supplies the single page that asks, and turns the result into progress tasks. The
 * constructor loads options saved for the solution, or creates fresh ones that are preset to NuGet
 * when the global always-use-NuGet setting is on. It wraps those options in a view model that the
 * page edits and GetTasks later reads. installationRequestsProvider is invoked again on every use,
 * so IsUiRequired and GetTasks each see the current requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View.Dialogs.Packages;

namespace PostSharp.VisualStudio.View.Dialogs.Packages
{
    [Immutable]
    public class InstallPackageProcess : IWizardProcess, IProgressTaskProvider
    {
        private readonly bool areOptionsAlreadySaved;
        private readonly Func<IEnumerable<InstallPackageRequest>> installationRequestsProvider;
        [Reference] private readonly InstallPackageOptionsViewModel optionsViewModel;
        [Reference] private readonly IPackageService packageService;
        [Reference] private readonly IOptionsService optionsService;
        [Reference] private readonly InstallPackageOptions installOptions;

        /// <summary>
        /// UI is needed only when there is something to install and either nothing was saved and
        /// NuGet cannot be used automatically, or the saved method is NuGet while NuGet is
        /// unavailable. For example, saved options choosing NuGet on a machine without it still
        /// show the page.
        /// </summary>
        public bool IsUiRequired => this.installationRequestsProvider().Any() &&
                                    ((!this.areOptionsAlreadySaved && !this.CanAlwaysUseNuget) ||
                                     (this.areOptionsAlreadySaved && !this.SelectedInstallationMethodAvailable));

        private bool CanAlwaysUseNuget => this.optionsService.NuGetOptions.AlwaysUseNuget &&
                                          this.packageService.IsMethodAvailable(PackageInstallationMethods.NuGet);

        /// <summary>
        /// Any non-NuGet method counts as available; NuGet counts only if the package service
        /// reports it.
        /// </summary>
        private bool SelectedInstallationMethodAvailable => this.installOptions.Method != PackageInstallationMethods.NuGet ||
                                                            this.packageService.IsMethodAvailable(PackageInstallationMethods.NuGet);

        public IEnumerable<IProgressTask> GetTasks(bool acceptCache)
        {
            var tasks = new List<IProgressTask>();

            // Added before the per-project tasks, so it comes first in the returned list.
            if (this.optionsViewModel.SelectedMethod == PackageInstallationMethods.NewFolder)
            {
                tasks.Add(new ExtractPostSharpLibrariesTask(this.optionsViewModel.RepositoryPath));
            }

            tasks.AddRange(new List<IProgressTask>(
                               this.installationRequestsProvider().Select(
                                   request => this.CreateTask(request.TargetProject, request.Package))));

            // Settings are saved only when the user asked to remember them, nothing was saved
            // before, and always-use-NuGet is off.
            if (this.optionsViewModel.RememberSettingsForSolution && !this.areOptionsAlreadySaved && !this.optionsService.NuGetOptions.AlwaysUseNuget)
            {
                tasks.Add(new SaveInstallPackageConfigurationTask(this.optionsViewModel.CurrentOptions, this.packageService));
            }

            return tasks;
        }

        public IWizardPart[] GetParts(IWizardController controller)
        {
            if (this.IsUiRequired)
            {
                return new IWizardPart[] { new SelectPackageInstallationMethodPage(controller, this.optionsViewModel) };
            }

            // With no UI needed, the wizard gets an empty array of parts.
            return new IWizardPart[0];
        }

        protected InstallPackageProcess(
            [Required] Func<IEnumerable<InstallPackageRequest>> installationRequestsProvider,
            [Required] IPackageService packageService,
            [Required] IOptionsService optionsService,
            string solutionPath)
        {
            this.installationRequestsProvider = installationRequestsProvider;
            this.packageService = packageService;
            this.optionsService = optionsService;

            // A null result means no options are stored for this solution.
            this.installOptions = this.packageService.LoadInstallPackageOptions(solutionPath);
            if (this.installOptions == null)
            {
                this.installOptions = new InstallPackageOptions();
                this.areOptionsAlreadySaved = false;

                if (optionsService.NuGetOptions.AlwaysUseNuget)
                {
                    this.installOptions.Method = PackageInstallationMethods.NuGet;
                }
            }
            else
            {
                this.areOptionsAlreadySaved = true;
            }

            this.optionsViewModel = new InstallPackageOptionsViewModel(
                this.installOptions,
                installationRequestsProvider,
                packageService,
                solutionPath);
        }

        private IProgressTask CreateTask(Project targetProject, DependencySpec package)
        {
            // Every task reads the view model's current options, so the method chosen on the page
            // applies to all projects.
            return this.packageService.CreateInstallPackageTask(targetProject, package, this.optionsViewModel.CurrentOptions);
        }
    }
}
