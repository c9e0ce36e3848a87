/*
 * Declares internal interfaces, each tagged with the assembly-qualified name of a NuGet type,
 * forming a chain: factory creates a package manager, which yields a per-project manager exposing
 * its local repository and installation checks.
 */
using EnvDTE;

using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.NuGet.Bridge
{
    [TypeMapping( "NuGet.VisualStudio.IVsPackageManagerFactory, NuGet.VisualStudio" )]
    internal interface IVsPackageManagerFactory
    {
        /// <summary>
        /// Takes a package repository plus the flag b and returns a package manager.
        /// </summary>
        IVsPackageManager CreatePackageManager( IPackageRepository repository, bool b );
    }

    [TypeMapping( "NuGet.VisualStudio.IVsPackageManager, NuGet.VisualStudio" )]
    internal interface IVsPackageManager
    {
        IProjectManager GetProjectManager( EnvDTE.Project containingProject );
    }

    [TypeMapping( "NuGet.IProjectManager, NuGet.Core" )]
    internal interface IProjectManager
    {
        IPackageRepository LocalRepository { get; }

        /// <summary>
        /// Reports whether the given package counts as installed for this project.
        /// </summary>
        bool IsInstalled( IPackage package );
    }
}
