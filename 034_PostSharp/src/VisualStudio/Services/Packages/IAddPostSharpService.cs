/*
 * Contract for adding PostSharp to a project and checking whether it is already installed, with
 * both calls asynchronous and cancellable.
 */
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services.Packages;

public interface IAddPostSharpService
{
    Task AddPostSharpAsync(PsProjectInfo project, CancellationToken cancellationToken);

    Task<bool> IsPostSharpInstalledAsync(PsProjectInfo project, CancellationToken cancellationToken);
}
