/*
 * Contract for adding PostSharp to a project and checking whether it is installed, both
 * asynchronous and cancellable.
 */
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;

namespace PostSharp.VisualStudio.Interop
{
    public interface IAddPostSharpInteropService
    {
        Task AddPostSharpAsync( Project project, CancellationToken cancellationToken );

        Task<bool> IsPostSharpInstalledAsync( Project project, CancellationToken cancellationToken );
    }
}
