/*
 * Picks the first NuGet adapter that initializes and reports itself available, then sends package
 * checks and installs through it. Initialization tries the adapter list in order and keeps the
 * innermost error message of a failed adapter, so the unavailable message can say why no adapter
 * was chosen. Before an install, a package spec is given a resolved maximum version and wrapped in
 * a long-running progress task. When that task runs, it installs into the project unless the
 * package is already there, and only if the solution has been saved to a file.
 */
using EnvDTE;
using NuGet.Versioning;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem.MsBuild;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.RemotingInProcess;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using PostSharp.Settings.Ceip;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using PostSharp.Patterns.Contracts;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Hosting;
using PostSharp.VisualStudio.Diagnostics;

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    [ThreadAffine]
    [AsyncInitializedObjectAspect]
    internal sealed partial class NuGetService : AsyncInitializedObject, INuGetService
    {
        [Reference]
        private INugetAdapter currentNugetAdapter;

        [Reference]
        private IReadOnlyList<INugetAdapter> nugetAdapters;

        [Reference]
        private readonly PostSharpVersionResolver versionResolver = new PostSharpVersionResolver();

        private string initializationErrorMessage;

        protected override async Task InitializeAsync(CancellationToken cancellationToken)
        {
            this.currentNugetAdapter = await this.InitializeCurrentAdapterAsync(cancellationToken);
        }

        /// <summary>
        /// Returns the first adapter whose initialization does not throw and whose IsAvailable is
        /// true, or null. For example, if adapter A throws "x" and adapter B initializes but is
        /// unavailable, the result is null and "x" is stored as the initialization error.
        /// </summary>
        private async Task<INugetAdapter> InitializeCurrentAdapterAsync(CancellationToken cancellationToken)
        {
            INugetAdapter nugetAdapter = null;

            string lastInitializationErrorMessage = null;
            foreach (var notInitializedAdapter in this.nugetAdapters)
            {
                INugetAdapter nugetAdapter1;

                try
                {
                    await notInitializedAdapter.WhenInitializedAsync(cancellationToken);
                    nugetAdapter1 = notInitializedAdapter;
                }
                catch (Exception exception)
                {
                    // Keeps only the deepest inner exception's message, so the error text comes
                    // from the innermost exception rather than from any wrapping exceptions.
                    while (exception.InnerException != null)
                        exception = exception.InnerException;

                    lastInitializationErrorMessage = exception.Message;
                    // A failing adapter is skipped rather than aborting the search, so a later
                    // adapter can still be chosen.
                    continue;
                }

                if (nugetAdapter1 != null && nugetAdapter1.IsAvailable())
                {
                    nugetAdapter = nugetAdapter1;
                    // A successful adapter clears any error left by earlier failures, so no stale
                    // message survives a success.
                    lastInitializationErrorMessage = null;
                    break;
                }
            }

            // The field is written only when no adapter was found and some adapter threw; if every
            // adapter initialized but none was available, the field keeps its previous value.
            if (nugetAdapter == null && lastInitializationErrorMessage != null)
            {
                this.initializationErrorMessage = lastInitializationErrorMessage;
            }

            return nugetAdapter;
        }

        public async Task<DependencySpec> ResolvePackageAsync(
            [Required] DependencySpec package,
            [Required] PsProjectInfo project,
            bool includeMaxVersion,
            CancellationToken cancellationToken)
        {
            Version latestVersion =
                await this.versionResolver.ResolveVersionAsync(package, project, cancellationToken);

            // A null result from the resolver means no version bound is applied and the caller's
            // spec is returned unchanged.
            if (latestVersion == null)
            {
                return package;
            }
            else
            {
                return package.WithMaxVersion(latestVersion, includeMaxVersion);
            }
        }

        public async Task<IProgressTask> CreateInstallPackageTaskAsync(
            PsProjectInfo project,
            DependencySpec package,
            CancellationToken cancellationToken)
        {
            return await InstallPackageTask.CreateAsync(project, package, this, cancellationToken);
        }

        public async Task InstallPackageAsync(
            [Required] PsProjectInfo project,
            [Required] DependencySpec package,
            CancellationToken cancellationToken)
        {
            // Returning early here means an already installed package never triggers the
            // saved-solution check or an adapter call.
            if (this.IsPackageInstalled(project, package))
                return;

            // Throws SolutionNotSavedException when the solution has no file name, before the
            // adapter is asked to install anything.
            CheckSolutionSaved(project);

            await this.currentNugetAdapter.InstallPackageAsync(project, package, cancellationToken);
        }

        public bool IsPackageInstalled(PsProjectInfo project, DependencySpec package)
        {
            Project dteProject = project.DteProject;

            // Projects with a packages.config are checked against that file's package elements,
            // and the predicate accepts any matching element. Other projects ask the adapter,
            // which is given only the package name.
            if (PackagesConfigHelpers.HasPackagesConfig(dteProject))
            {
                return PackagesConfigHelpers.ProcessPackageElements(dteProject, package, false, e => true);
            }
            else
            {
                return this.currentNugetAdapter.IsPackageInstalled(project, package.Name);
            }
        }

        /// <summary>
        /// Gets the message to show to the user when NuGet is not available.
        /// </summary>
        public string NuGetUnavailableMessage
        {
            get
            {
                // An initialization error takes precedence; the generic "must be installed" text
                // is shown only when no error was recorded.
                if (!string.IsNullOrEmpty(this.initializationErrorMessage))
                    return string.Format(
                           "Unable to initialize NuGet Package Manager extension: {0}",
                           this.initializationErrorMessage);

                return "NuGet Package Manager extension must be installed.";
            }
        }

        private static void CheckSolutionSaved(PsProjectInfo project)
        {
            string solutionFileName = project.DteProject.DTE.Solution.FileName;
            if (string.IsNullOrEmpty(solutionFileName))
                throw new SolutionNotSavedException();
        }

        /// <summary>
        /// The task holds the spec as resolved when the task was created, so later changes to
        /// version resolution do not affect a task that already exists.
        /// </summary>
        [Immutable]
        private class InstallPackageTask : IProgressTask
        {
            [Reference]
            private readonly DependencySpec package;

            [Reference]
            private readonly NuGetService nuGetService;

            [Reference]
            private readonly PsProjectInfo project;

            private InstallPackageTask(
                [NotNull] PsProjectInfo project,
                [NotNull] DependencySpec package,
                [NotNull] NuGetService nuGetService)
            {
                this.package = package;
                this.project = project;
                this.nuGetService = nuGetService;
            }

            public static async Task<InstallPackageTask> CreateAsync(
                [NotNull] PsProjectInfo project,
                [NotNull] DependencySpec package,
                [NotNull] NuGetService nuGetService,
                CancellationToken cancellationToken)
            {
                // The true argument is passed as includeMaxVersion when the resolved maximum
                // version is applied to the spec.
                var latestPackage = await nuGetService.ResolvePackageAsync(package,  project, true, cancellationToken);
                return new InstallPackageTask(project, latestPackage, nuGetService);
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public string Caption => $"Install NuGet package {this.package.Name}{this.package.FormatMaxVersion(3)} to project {this.project.Name}.";

            public bool IsLongRunning => true;

            public Task ExecuteAsync(IProgressTaskObserver observer, CancellationToken cancellationToken)
            {
                // Usage is reported before the install call, so it is counted even when the
                // package turns out to be already installed.
                MetricsUtilities.ReportFeatureUsage("Package.NuGetInstall");
                return this.nuGetService.InstallPackageAsync(this.project, this.package, cancellationToken);
            }

            public IEnumerable<SummaryLink> GetLinks()
            {
                // Offers a single documentation link as the alternative for installing without
                // NuGet.
                yield return new SummaryDocumentationArticleLink("Learn how to use PostSharp without NuGet.", "install-without-nuget");
            }
        }
    }
}
