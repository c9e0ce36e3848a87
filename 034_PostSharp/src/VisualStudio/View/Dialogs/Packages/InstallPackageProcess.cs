/*
 * Installs packages into projects as a wizard process that shows no pages and does its work
 * through progress tasks. Each request pairs a package with a target project. The request list
 * comes either directly from a constructor or from an asynchronous provider, which is called once
 * and then cached. GetTasksAsync turns every request into an install task built by the package
 * service.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Packages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.View.Dialogs.Packages
{
    /// <summary>
    /// Implements a wizard process that adds a package to any number of projects.
    /// </summary>
    [Immutable]
    public class InstallPackageProcess : IWizardProcess, IProgressTaskProvider
    {
        /// <summary>
        /// Called only by GetPackageRequestsAsync, and only while the request field is still null.
        /// </summary>
        private readonly Func<CancellationToken, ValueTask<IReadOnlyList<InstallPackageRequest>>> installationRequestsProvider;
        [Reference]
        private IEnumerable<InstallPackageRequest> packageRequests;
        [Reference]
        private readonly IPackageService packageService;

        private async ValueTask<IEnumerable<InstallPackageRequest>> GetPackageRequestsAsync( CancellationToken cancellationToken )
        {
            // The two single-package constructors fill the field directly, so for those instances
            // the provider is never consulted. For the provider-based instance, the first caller
            // pays for the provider call and later callers reuse the stored list.
            if ( this.packageRequests == null )
            {
                var packageRequests = await this.installationRequestsProvider( cancellationToken );
                this.packageRequests = packageRequests;
            }

            return this.packageRequests;
        }

        public async ValueTask<bool> MustInstallAnyPackageAsync( CancellationToken cancellationToken )
        {
            // Returns false when the provider yields an empty list, letting a caller skip the
            // wizard entirely.
            return (await this.GetPackageRequestsAsync( cancellationToken )).Any();
        }
        

        public async Task<IEnumerable<IProgressTask>> GetTasksAsync( bool acceptCache, CancellationToken cancellationToken )
        {
            var tasks = new List<IProgressTask>();
            var packageRequests = await this.GetPackageRequestsAsync( cancellationToken );
            
            foreach ( var request in packageRequests )
            {
                // Each task is awaited before the next is requested, so tasks are created one
                // after another. They keep the same order as the requests.
                tasks.Add( await this.CreateTaskAsync( request.TargetProject, request.Package, cancellationToken ) );
            }

            return tasks;

        }

        /// <summary>
        /// Returns an empty array.
        /// </summary>
        public Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            // The process has no wizard pages; everything it does is exposed through
            // GetTasksAsync.
            return System.Threading.Tasks.Task.FromResult( new IWizardPart[0] );
        }

        private Task<IProgressTask> CreateTaskAsync( PsProjectInfo targetProject, DependencySpec package, CancellationToken cancellationToken )
        {
            return this.packageService.CreateInstallPackageTaskAsync( targetProject, package, cancellationToken );
        }

        /// <summary>
        /// Initializes a new <see cref="InstallPackageProcess"/> with an arbitrary list of projects and packages.
        /// </summary>
        public InstallPackageProcess( [NotNull] Func<CancellationToken, ValueTask<IReadOnlyList<InstallPackageRequest>>> installationRequestsProvider, [NotNull] IPackageService packageService )
        {
            this.installationRequestsProvider = installationRequestsProvider;
            this.packageService = packageService;
        }

        /// <summary>
        /// Initializes a new <see cref="InstallPackageProcess"/> to install a single package to a single project.
        /// </summary>
        public InstallPackageProcess( [NotNull] DependencySpec package, [NotNull] PsProjectInfo targetProject, [NotNull] IPackageService packageService )
        {
            // Storing the request here bypasses the provider, which remains unset for this
            // constructor.
            this.packageRequests = new[]
                {
                    new InstallPackageRequest( package, targetProject )
                };

            this.packageService = packageService;
        }

        /// <summary>
        /// Initializes a new <see cref="InstallPackageProcess"/> to install a single package to a list of projects.
        /// </summary>
        public InstallPackageProcess( [NotNull] DependencySpec package, [NotNull] IEnumerable<PsProjectInfo> targetProjects,
                                      [NotNull] IPackageService packageService )
        {
            // Select is lazy, so the requests are built from targetProjects each time the sequence
            // is enumerated.
            this.packageRequests = targetProjects.Select( p => new InstallPackageRequest( package, p ) );
            this.packageService = packageService;
        }
    }
}
