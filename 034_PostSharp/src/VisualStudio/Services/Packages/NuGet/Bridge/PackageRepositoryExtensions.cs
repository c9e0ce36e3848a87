/*
 * Mapped extension holder: FindPackage takes the repository as an explicit first argument, plus
 * id, VersionSpec, and prerelease and unlisted switches.
 */
using System;
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

/* Type mappings */

[TypeMapping("NuGet.PackageRepositoryExtensions, NuGet.Core")]
internal interface PackageRepositoryExtensions
{
    IPackage FindPackage(IPackageRepository repository, string packageId, VersionSpec versionSpec, bool allowPrereleaseVersions, bool allowUnlisted);
}
