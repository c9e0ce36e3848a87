/*
 * Mapped package source exposing its Source string.
 */
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

[TypeMapping("NuGet.PackageSource, NuGet.Core")]
internal interface PackageSource
{
    string Source { get; }
}
