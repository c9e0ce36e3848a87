/*
 * Mapped package repository whose GetPackages returns an untyped IQueryable.
 */
using PostSharp.VisualStudio.Services.TypeForwarding;
using System.Linq;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

[TypeMapping("NuGet.IPackageRepository, NuGet.Core")]
internal interface IPackageRepository
{
    IQueryable GetPackages();
}
