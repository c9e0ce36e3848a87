/*
 * Mapped version range: a minimum and maximum SemanticVersion, each with its own inclusive flag.
 */
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

[TypeMapping("NuGet.IVersionSpec, NuGet.Core")]
internal interface IVersionSpec
{
    SemanticVersion MinVersion { get; }
    bool IsMinInclusive { get; }
    SemanticVersion MaxVersion { get; }
    bool IsMaxInclusive { get; }
}
