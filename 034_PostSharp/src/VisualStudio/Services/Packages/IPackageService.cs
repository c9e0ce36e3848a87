/*
 * Checks whether a DependencySpec package is installed in a project and creates an IProgressTask
 * for installing one; both calls are asynchronous and cancellable.
 */
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services.Packages;

[HasInherited]
public interface IPackageService
{
    /// <summary>
    /// Takes the full DependencySpec, so version details in it reach the check, unlike
    /// IAddPostSharpService, which takes only the project.
    /// </summary>
    Task<bool> IsPackageInstalledAsync(PsProjectInfo project, DependencySpec package,
        CancellationToken cancellationToken);

    /// <summary>
    /// Creates a <see cref="IProgressTask"/> for installing a given package.
    /// </summary>
    [HasInherited]
    Task<IProgressTask> CreateInstallPackageTaskAsync(
        [NotNull] PsProjectInfo targetProject,
        [NotNull] DependencySpec package,
        CancellationToken cancellationToken);
}
