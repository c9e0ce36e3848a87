/*
 * One package reference entry: its id, a bridged SemanticVersion, a version constraint as
 * IVersionSpec, and a target FrameworkName.
 */
using System;
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.NuGet.Bridge
{
	[TypeMapping("NuGet.PackageReference, NuGet.Core")]
	interface PackageReference
	{
		string Id { get; }
		SemanticVersion Version { get; }
		IVersionSpec VersionConstraint { get; }
		System.Runtime.Versioning.FrameworkName TargetFramework { get; }
	}
}
