/*
 * Wraps the asynchronous PostSharp-installed check in a synchronous call for callers that cannot
 * await.
 */
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services.Packages
{
    public static class AddPostSharpServiceExtensions
    {
        public static bool IsPostSharpInstalled([Required] this IAddPostSharpService service,  PsProjectInfo project)
        {
            // Blocks the calling thread until the async check finishes, and passes a default token
            // so the check cannot be cancelled.
            var result = ThreadHelper.JoinableTaskFactory.Run(() => service.IsPostSharpInstalledAsync(project, default));

            return result;
        }
    }
}
