/*
 * Mapped factory that creates an IPackageRepository from a source string.
 */
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

[TypeMapping("NuGet.IPackageRepositoryFactory, NuGet.Core")]
internal interface IPackageRepositoryFactory
{
    IPackageRepository CreateRepository(string source);
}
