/*
 * Read-only version range: a minimum and a maximum bound, each flagged as inclusive or exclusive.
 */
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.NuGet.Bridge
{
	[TypeMapping("NuGet.IVersionSpec, NuGet.Core")]
	interface IVersionSpec
	{
		SemanticVersion MinVersion { get; }
		bool IsMinInclusive { get;}
		SemanticVersion MaxVersion { get;  }
		bool IsMaxInclusive { get; }
	}
}
