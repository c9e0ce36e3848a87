using System.Threading;
using System.Threading.Tasks;
using PostSharp.Extensibility;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Locator;

// ReSharper disable InconsistentlySynchronizedField

namespace PostSharp.VisualStudio.Services.Packages.NuGet;

/// <summary>
/// API that provides access to NuGet features.
/// </summary>
internal interface INugetAdapter : IAsyncInitializedService
{
    /// <summary>
    /// Determines whether the NuGet features are available.
    /// </summary>
    bool IsAvailable();

    Task InstallPackageAsync(PsProjectInfo project, DependencySpec package, CancellationToken cancellationToken);

    bool IsPackageInstalled(PsProjectInfo project, string id);
}
