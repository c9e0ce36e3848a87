/*
 * Bridge to NuGet's SemanticVersion that exposes only its System.Version part.
 */
using System;
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.NuGet.Bridge
{
	[TypeMapping("NuGet.SemanticVersion, NuGet.Core")]
	interface SemanticVersion
	{
		Version Version { get; }
	}
}
