/*
 * Decides whether a dependency package is present in a Visual Studio project and hands package
 * installation to a NuGet service. The presence check runs from cheapest to most dependent: an
 * optional MSBuild property test, then the project's library references, then NuGet itself when
 * that service reports it is available. The NuGet service is held lazily and initialized from the
 * IDE-initialization hook.
 */
using System;
using System.ComponentModel.Composition;
using EnvDTE;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Recording;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Services.Packages.NuGet;
using PostSharp.VisualStudio.TaskList;
using PostSharp.VisualStudio.Utils;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Export(typeof(IPackageService))]
    [Export(typeof(IPackageExtensionService))]
    [Immutable]
    internal sealed class PackageService : IPackageService, IPackageExtensionService, IDisposable
    {
        /// <summary>
        /// Lazy, so resolving this export does not construct the NuGet service; each use goes
        /// through Value.
        /// </summary>
        [Reference]
        private readonly Lazy<INuGetService> nugetService;

        [ImportingConstructor]
        public PackageService([NotNull] Lazy<INuGetService> nugetService)
        {
            this.nugetService = nugetService;
        }

        public bool IsPackageInstalled([NotNull] Project project, [NotNull] DependencySpec package)
        {
            if (package.RequiresPostSharpTargetsImported)
            {
                var projectAccessor = project.GetProjectAccessor();
                // Without an accessor the targets test is skipped rather than failing, so the
                // result rests on references and NuGet alone.
                if (projectAccessor == null)
                {
                    TraceUtility.TraceInformation("Cannot get {0}. Checking assembly references only.", nameof(IProjectAccessor));
                }
                else
                {
                    // A missing property yields null and compares unequal, so an absent import
                    // counts as not imported; "true" and "TRUE" both pass.
                    bool postSharpTargetsImported = string.Equals(projectAccessor.ExecuteRead(project, msBuildProject => ((Microsoft.Build.Evaluation.Project) msBuildProject).GetProperty("PostSharp30Imported"))?.EvaluatedValue, "True", StringComparison.OrdinalIgnoreCase);
                    if (!postSharpTargetsImported)
                    {
                        TraceUtility.TraceInformation($"PostSharp.targets is not imported.");
                        return false;
                    }
                }
            }

            // A direct reference returns early, before the NuGet service is touched.
            if (project.IsLibraryReferenced(package))
            {
                return true;
            }

            if (this.nugetService.Value.IsServiceAvailable)
            {
                return this.nugetService.Value.IsPackageInstalled(project, package);
            }
            else
            {
                // When NuGet is unavailable, a package that is not referenced is reported as
                // absent.
                return false;
            }
        }

        public IProgressTask CreateInstallPackageTask([NotNull] Project targetProject, [NotNull] DependencySpec package)
        {
            // Unlike IsPackageInstalled, this does not check IsServiceAvailable first.
            return this.nugetService.Value.CreateInstallPackageTask(targetProject, package);
        }

        void IDisposable.Dispose()
        {
        }

        [Init, Background]
        void IPackageExtensionService.OnIdeInitialized()
        {
            this.nugetService.Value.Initialize();
        }
    }
}
