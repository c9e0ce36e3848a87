/*
 * Gives a blocking form of InstallPackageAsync that waits with no cancellation, holding the
 * calling thread until the install finishes or its exception is rethrown.
 */
using System.Threading;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.NuGet
{
    internal static class NuGetServiceExtensions
    {
        // ReSharper disable UnusedMember.Global
        public static void InstallPackage( this INuGetService service, Project project, DependencySpec package, bool displayWaitDialog )
        {
            service.InstallPackageAsync( project, package, displayWaitDialog, CancellationToken.None ).GetAwaiter().GetResult();
        }
        // ReSharper restore UnusedMember.Global
    }
}
