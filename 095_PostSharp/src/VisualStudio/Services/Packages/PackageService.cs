/*
 * Decides whether a dependency package is present in a Visual Studio project, and hands
 * installation and startup to a lazily created NuGet service. If the package needs the targets
 * file imported, the installed check first reads an MSBuild property through the project accessor.
 * It then accepts an assembly reference, or else asks the NuGet service. That service is created
 * only when a member first reads its Value.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Services.Packages.NuGet;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Immutable]
    [Export(typeof(IPackageService))]
    [Export(typeof(IPackageExtensionService))]
#pragma warning disable CS0618
    internal sealed class PackageService : IPackageService, IPackageExtensionService, IDisposable
#pragma warning restore CS0618
    {


        /// <summary>
        /// Held lazily so the NuGet service is not resolved while constructing; the constructor
        /// only stores it.
        /// </summary>
        [Reference] private readonly Lazy<INuGetService> nugetService;
        public PackageService(
            [Required] Lazy<INuGetService> nugetService )
        {
            this.nugetService = nugetService;
        }

        public bool IsPackageInstalled( [NotNull] Project project, [NotNull] DependencySpec package )
        {
            if (package.RequiresPostSharpTargetsImported)
            {
                var accessor = project.GetProjectAccessor();
                // With no accessor the targets check is skipped rather than failed, and the method
                // falls through to the reference and NuGet checks.
                if (accessor == null)
                {
                    TraceUtility.TraceInformation("Cannot get {0}. Checking assembly references only.", nameof(IProjectAccessor));
                }
                else
                {

                    var postSharpImportedProperty = accessor.ExecuteRead(project, msBuildProject => ((global::Microsoft.Build.Evaluation.Project) msBuildProject).GetProperty("PostSharp30Imported"));



                    // A missing property gives null, which never equals "True", so the method
                    // returns false; the comparison ignores case, so "true" also passes.
                    if (!string.Equals(postSharpImportedProperty?.EvaluatedValue, bool.TrueString  , StringComparison.OrdinalIgnoreCase))
                    {
                        TraceUtility.TraceInformation("PostSharp.targets is not imported.");
                        return false;
                    }
                }
            }

            // A referenced library returns true without touching the NuGet service; otherwise the
            // result is false unless the service is available and reports the package.
            if ( project.IsLibraryReferenced( package ) )
                return true;

            // Otherwise, check NuGet packages.
            return
                this.nugetService.Value.IsServiceAvailable &&
                this.nugetService.Value.IsPackageInstalled( project, package );
        }

        public IProgressTask CreateInstallPackageTask( [NotNull] Project targetProject, [NotNull] DependencySpec package )
        {
            var task = this.nugetService.Value.CreateInstallPackageTask( targetProject, package );

            return task;
        }

        void IDisposable.Dispose()
        {
        }

        [OnIdeInitializedAdvice]
        void IPackageExtensionService.OnIdeInitialized()
        {
            // Reading Value here creates the NuGet service, if not yet created, and then
            // initializes it.
            this.nugetService.Value.Initialize();
        }
    }
}
