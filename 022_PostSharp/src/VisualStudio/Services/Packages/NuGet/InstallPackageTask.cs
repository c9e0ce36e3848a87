/*
 * Wraps the installation of one NuGet package into one project as a long-running progress task.
 * Instances come only from CreateAsync, which first asks the NuGet service to resolve the
 * requested dependency and then keeps the resolved spec. Caption and ExecuteAsync therefore both
 * use the resolved package rather than the one that was passed in. ExecuteAsync records a usage
 * metric and then hands the installation to the same NuGet service. GetLinks offers one
 * documentation link about working without NuGet.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    [Immutable]
    internal class InstallPackageTask : IProgressTask, ISummaryLinksProvider
    {
        private readonly DependencySpec package;
        private readonly NuGetService nuGetService;
        private readonly PsProjectInfo project;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Private, so any instance holds a package that CreateAsync has already resolved.
        /// </summary>
        private InstallPackageTask( [NotNull] PsProjectInfo project, [NotNull] DependencySpec package, [NotNull]  NuGetService nuGetService )
        {
            this.package = package;
            this.project = project;
            this.nuGetService = nuGetService;
        }

        internal static async Task<InstallPackageTask> CreateAsync( [NotNull] PsProjectInfo project, [NotNull] DependencySpec package, [NotNull] NuGetService nuGetService, CancellationToken cancellationToken )
        {
            // The resolved spec replaces the caller's spec, so the caption's name and maximum
            // version come from the resolution.
            var resolvedPackage = await nuGetService.ResolvePackageAsync( package, project, true, cancellationToken );

            return new InstallPackageTask( project, resolvedPackage, nuGetService );
        }

        public string Caption
        {
            get
            {
                return $"Install NuGet package {this.package.Name}{this.package.FormatMaxVersion( DependencySpec.FormatVersionOptions.IncludeName )} to project {this.project.Name}.";
            }
        }

        public bool IsLongRunning => true;

        /// <summary>
        /// The metric is reported on every execution, before installation starts. The returned task
        /// is the service's install task, so its completion and faults are the installation's.
        /// </summary>
        public Task ExecuteAsync( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            MetricsUtilities.ReportFeatureUsage( "Package.NuGetInstall" );
            return this.nuGetService.InstallPackageAsync( this.project, this.package, cancellationToken );
        }

        public IEnumerable<SummaryLink> GetLinks()
        {
            // This yields exactly one link.
            yield return new SummaryDocumentationArticleLink( "Learn how to use PostSharp without NuGet.", "install-without-nuget" );
        }
    }
}
