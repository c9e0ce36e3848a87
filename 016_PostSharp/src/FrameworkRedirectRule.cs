/*
 * Decides whether a project on one framework may reference a project on another, for one fixed
 * framework pair within an optional version window. It returns true or false only when the pair
 * matches and both versions are inside the window, otherwise null.
 */
using System;
using System.Xml.Linq;

internal class FrameworkRedirectRule : FrameworkCompatibilityRule
{
	private readonly TargetFrameworkBase sourceFramework;

	private readonly TargetFrameworkBase targetFramework;

	private readonly Version minFrameworkVersion;

	private readonly Version maxFrameworkVersion;

	public override TargetFrameworkBase SourceFramework
	{
		get
		{
			return this.sourceFramework;
		}
	}

	public override TargetFrameworkBase TargetFramework
	{
		get
		{
			return this.targetFramework;
		}
	}

	/// <summary>
	/// A null bound leaves that side of the window open.
	/// </summary>
	public FrameworkRedirectRule(TargetFrameworkBase sourceFramework, TargetFrameworkBase targetFramework, Version minFrameworkVersion = null, Version maxFrameworkVersion = null)
	{
		this.sourceFramework = sourceFramework;
		this.targetFramework = targetFramework;
		this.minFrameworkVersion = minFrameworkVersion;
		this.maxFrameworkVersion = maxFrameworkVersion;
	}

	public override bool? IsCompatible(TargetFrameworkBase sourceFramework, XElement sourceProjectProperties, TargetFrameworkBase targetFramework, XElement targetProjectProperties)
	{
		Version sourceVersion = FrameworkParser.GetFrameworkVersion(sourceProjectProperties);
		Version targetVersion = FrameworkParser.GetFrameworkVersion(targetProjectProperties);
		// The parameters shadow the fields, so the requested pair is checked against the rule's
		// own pair.
		if (sourceFramework == this.sourceFramework && targetFramework == this.targetFramework)
		{
			// Both versions must lie within the bounds. For example, max 4.0 with target 4.5 falls
			// through to null.
			if ((this.minFrameworkVersion == null || this.minFrameworkVersion <= sourceVersion && this.minFrameworkVersion <= targetVersion) && (this.maxFrameworkVersion == null || this.maxFrameworkVersion >= sourceVersion && this.maxFrameworkVersion >= targetVersion))
			{
				// Source 4.0 with target 4.5 gives true, and the reverse gives false.
				return sourceVersion <= targetVersion;
			}
		}
		return null;
	}
}
