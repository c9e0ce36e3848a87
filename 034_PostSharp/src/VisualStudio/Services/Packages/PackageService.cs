/*
 * Decides whether a dependency package is present in a project and creates install tasks for it,
 * using a NuGet service awaited from an AsyncRef. The installed check runs in three stages: it
 * first requires the PostSharp30Imported property when the package needs the targets imported,
 * then accepts a direct library reference, and only then asks NuGet. Installation is handed
 * entirely to NuGet.
 */
using EnvDTE;
using Microsoft.Build.Evaluation;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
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
    sealed class PackageService : IPackageService
    {
        AsyncRef<INuGetService> nugetService { get; set; }

        /// <summary>
        /// Determines whether a package is installed in a given project
        /// </summary>
        public async Task<bool> IsPackageInstalledAsync([NotNull] PsProjectInfo project, [NotNull] DependencySpec package, CancellationToken cancellationToken)
        {
            // if it requires PostSharp.targets to be imported, look for the property. Otherwise, look for the library reference.

            var msBuildProject = project.DteProject;

            if (package.RequiresPostSharpTargetsImported)
            {
                var property = await project.ExecuteReadAsync(msBuildProject => msBuildProject.GetProperty("PostSharp30Imported"));

                // A missing property yields null and counts as not imported; the comparison
                // ignores case, so "true" also passes.
                if (!string.Equals(property?.EvaluatedValue, "True", StringComparison.OrdinalIgnoreCase))
                {
                    TraceUtility.TraceInformation("PostSharp.targets is not imported.");
                    return false;
                }
            }

            // A direct reference returns early, so the NuGet service is never awaited in that
            // case.
            if (msBuildProject.IsLibraryReferenced(package))
            {
                return true;
            }

            var nugetService = await this.nugetService.GetValueAsync(cancellationToken);
            var installed = nugetService.IsPackageInstalled(project, package);

            return installed;
        }

        public async Task<IProgressTask> CreateInstallPackageTaskAsync([NotNull] PsProjectInfo targetProject, [NotNull] DependencySpec package, CancellationToken cancellationToken)
        {
            // The same cancellation token governs both the wait for the service and the task
            // creation.
            var nugetPackage = await nugetService.GetValueAsync(cancellationToken);
            return await nugetPackage.CreateInstallPackageTaskAsync(targetProject, package, cancellationToken);
        }
    }
}
