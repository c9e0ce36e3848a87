/*
 * Answers whether a package is installed in a project and creates install tasks for it, delegating
 * NuGet work to an imported INuGetService that is resolved asynchronously. The public check is
 * cached. When the package requires it, the check first demands that the MSBuild property
 * PostSharp30Imported evaluates to True. Only then does it run the dispatched check, which looks
 * for a library reference on the DTE project before asking NuGet.
 */
using Microsoft.Build.Evaluation;
using PostSharp.Patterns.Caching;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.Packages.NuGet;
using PostSharp.VisualStudio.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Immutable]
    internal sealed class PackageService : IPackageService
    {
        [ImportService]
        private AsyncRef<INuGetService> NugetService { get; set; }

        /// <summary>
        /// The cancellation token is excluded from the cache key, so calls that differ only in
        /// token share one cached result.
        /// </summary>
        [Cache]
        public async Task<bool> IsPackageInstalledAsync( [NotNull] PsProjectInfo project, [NotNull] DependencySpec package, [NotCacheKey] CancellationToken cancellationToken )
        {
            // Ties the cached result to the project and its solution as dependencies, so
            // invalidating either can evict it.
            CachingServices.CurrentContext.AddDependency( project );
            CachingServices.CurrentContext.AddDependency( project.Solution );

            // Check project extension.
            if ( package.RequiresPostSharpTargetsImported )
            {
                ProjectProperty property = await project.ExecuteReadAsync( msBuildProject => msBuildProject.GetProperty( "PostSharp30Imported" ) );

                // A missing property yields null and fails the comparison; "true" passes, while
                // "False" or an absent property returns false.
                if ( !string.Equals( property?.EvaluatedValue, "True", StringComparison.OrdinalIgnoreCase ) )
                {
                    TraceUtility.TraceInformation( "PostSharp.targets is not imported." );
                    return false;
                }
            }

            return await this.IsPackageInstalledDispatchedAsync( project, package, cancellationToken );
        }

        [DispatchToVsThread]
        private async Task<bool> IsPackageInstalledDispatchedAsync( PsProjectInfo project, DependencySpec package, CancellationToken cancellationToken )
        {
            // Check installed NuGet package.
            if ( PostSharp.VisualStudio.Utils.ProjectExtension.IsLibraryReferenced( project.DteProject, package ) ) 
                return true;

            // Reached only when the DTE project has no reference to the library.
            INuGetService nugetService = await this.NugetService.GetValueAsync( cancellationToken );
            return nugetService.IsPackageInstalled( project, package ); 
        }

        [DispatchToVsThread]
        public async Task<IProgressTask> CreateInstallPackageTaskAsync( [NotNull] PsProjectInfo targetProject, [NotNull] DependencySpec package, CancellationToken cancellationToken )
        {
            INuGetService nugetService = await this.NugetService.GetValueAsync( cancellationToken );
            return await nugetService.CreateInstallPackageTaskAsync( targetProject, package, cancellationToken );
        }
    }
}
