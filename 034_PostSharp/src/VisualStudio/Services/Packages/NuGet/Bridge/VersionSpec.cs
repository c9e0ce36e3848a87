/*
 * Mapped version range like IVersionSpec, but with setters so bounds and inclusivity can be
 * assigned.
 */
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

[TypeMapping("NuGet.VersionSpec, NuGet.Core")]
internal interface VersionSpec
{
    SemanticVersion MinVersion { get; set; }
    bool IsMinInclusive { get; set; }
    SemanticVersion MaxVersion { get; set; }
    bool IsMaxInclusive { get; set; }
}
