/*
 * Bridge to NuGet's repository extensions: FindPackage takes the repository explicitly, with an
 * id, a VersionSpec range and prerelease and unlisted switches.
 */
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.NuGet.Bridge
{
    [TypeMapping( "NuGet.PackageRepositoryExtensions, NuGet.Core" )]
    interface PackageRepositoryExtensions
    {
        IPackage FindPackage( IPackageRepository repository, string packageId, VersionSpec versionSpec, bool allowPrereleaseVersions, bool allowUnlisted );
    }
}
