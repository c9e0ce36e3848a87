/*
 * Settable form of IVersionSpec with the same four range members;
 * PackageRepositoryExtensions.FindPackage takes this type.
 */
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.NuGet.Bridge
{
	[TypeMapping("NuGet.VersionSpec, NuGet.Core")]
	interface VersionSpec
	{
        SemanticVersion MinVersion { get; set; }
        bool IsMinInclusive { get; set; }
        SemanticVersion MaxVersion { get; set; }
        bool IsMaxInclusive { get; set; }
	}
}
