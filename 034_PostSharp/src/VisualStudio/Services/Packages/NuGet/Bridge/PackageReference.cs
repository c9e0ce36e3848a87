/*
 * Mapped package reference: id, SemanticVersion, an IVersionSpec constraint and a FrameworkName
 * target framework.
 */
using System.Runtime.Versioning;
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

[TypeMapping("NuGet.PackageReference, NuGet.Core")]
internal interface PackageReference
{
    string Id { get; }
    SemanticVersion Version { get; }
    IVersionSpec VersionConstraint { get; }
    FrameworkName TargetFramework { get; }
}
