/*
 * Bridge to NuGet's Visual Studio installer, which installs a package id and version string from a
 * bridged repository into a DTE project.
 */
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.NuGet.Bridge
{
    [TypeMapping( "NuGet.VisualStudio.IVsPackageInstaller, NuGet.VisualStudio" )]
    interface IVsPackageInstaller
    {
        void InstallPackage( IPackageRepository repository, EnvDTE.Project project, string packageId, string version, bool ignoreDependencies, bool skipAssemblyReferences );
    }
}
