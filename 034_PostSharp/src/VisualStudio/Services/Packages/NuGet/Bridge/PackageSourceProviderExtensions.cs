/*
 * Mapped source-provider helpers taking the provider explicitly: resolve a source string, and list
 * enabled sources as plain objects.
 */
using System.Collections.Generic;
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

[TypeMapping("NuGet.PackageSourceProviderExtensions, NuGet.Core")]
internal interface PackageSourceProviderExtensions
{
    string ResolveSource(IPackageSourceProvider provider, string source);
    IEnumerable<object> GetEnabledPackageSources(IPackageSourceProvider provider);
}
