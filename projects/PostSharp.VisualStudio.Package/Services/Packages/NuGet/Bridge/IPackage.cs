using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

// The package manager's objects that the extension reaches through type forwarding (the package manager's assembly
// is loaded by the IDE, not referenced): a package, and the provider of package sources.

[TypeMapping("NuGet.IPackage, NuGet.Core")]
internal interface IPackage : IPackageMetadata
{
}

[TypeMapping("NuGet.IPackageSourceProvider, NuGet.Core")]
internal interface IPackageSourceProvider
{
}
