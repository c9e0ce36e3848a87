/*
 * Mapped semantic version exposing only its System.Version part.
 */
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

[TypeMapping("NuGet.SemanticVersion, NuGet.Core")]
internal interface SemanticVersion
{
    System.Version Version { get; }
}
