/*
 * Minimal NuGet contract: report whether NuGet is available, and asynchronously install a
 * DependencySpec into a DTE project with cancellation.
 */
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.NuGet
{
    internal interface INugetAdapter
    {
        bool IsAvailable();
        Task InstallPackage(Project project, DependencySpec package, CancellationToken cancellationToken);
    }
}
