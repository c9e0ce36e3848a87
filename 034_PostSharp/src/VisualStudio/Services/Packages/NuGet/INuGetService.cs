/*
 * NuGet operations for a project: resolve a DependencySpec, install directly or through an
 * IProgressTask, and check installation synchronously; the service is both async-initialized and
 * thread-affine.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

// ReSharper disable InconsistentNaming

namespace PostSharp.VisualStudio.Services.Packages.NuGet;

[HasInherited]
internal interface INuGetService : IAsyncInitializedService, IThreadAffineService
{
    /// <summary>
    /// Returns a DependencySpec instead of editing the input; package and project are marked
    /// Required, and includeMaxVersion is a caller choice.
    /// </summary>
    [HasInherited]
    Task<DependencySpec> ResolvePackageAsync([Required] DependencySpec package, [Required] PsProjectInfo project, bool includeMaxVersion, CancellationToken cancellationToken);

    Task<IProgressTask> CreateInstallPackageTaskAsync(
        PsProjectInfo project, DependencySpec package, CancellationToken cancellationToken);

    Task InstallPackageAsync(PsProjectInfo project, DependencySpec package, CancellationToken cancellationToken);

    /// <summary>
    /// Synchronous, unlike the other operations, and takes a DependencySpec where
    /// INugetAdapter.IsPackageInstalled takes only an id string.
    /// </summary>
    bool IsPackageInstalled(PsProjectInfo project, DependencySpec package);
}
