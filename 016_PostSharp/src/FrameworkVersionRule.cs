/*
 * Judges compatibility between versions of one framework. The rule applies only when both source
 * and target are its configured framework and, if a version is configured, only when the target's
 * parsed version equals it. Within that scope, the source version must not exceed the target and
 * must be at least oldestCompatibleVersion when that is set.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.SymbolStore;
using System.Dynamic;
using System.Linq.Expressions;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.Serialization.Configuration;
using System.Xml.XPath;

internal sealed class FrameworkVersionRule : FrameworkCompatibilityRule
{
	private readonly TargetFrameworkBase framework;

	private readonly Version version;

	private readonly Version oldestCompatibleVersion;

	public override TargetFrameworkBase SourceFramework
	{
		get
		{
			return framework;
		}
	}

	public override TargetFrameworkBase TargetFramework
	{
		get
		{
			return framework;
		}
	}

	public FrameworkVersionRule(TargetFrameworkBase framework, Version version = null, Version oldestCompatibleVersion = null)
	{
		this.framework = framework;
		this.version = version;
		this.oldestCompatibleVersion = oldestCompatibleVersion;
	}

	public override bool? IsCompatible(TargetFrameworkBase sourceFramework, XElement sourceElement, TargetFrameworkBase targetFramework, XElement targetElement)
	{
		Version sourceVersion = FrameworkParser.GetFrameworkVersion(sourceElement);
		Version targetVersion = FrameworkParser.GetFrameworkVersion(targetElement);
		if (sourceFramework == framework && targetFramework == framework)
		{
			if (version == null || targetVersion == version)
			{
				// Example: with oldest 4.5 and target 4.7, source 4.6 gives true, while source 4.0
				// or source 4.8 gives false.
				return (oldestCompatibleVersion == null || oldestCompatibleVersion <= sourceVersion) && sourceVersion <= targetVersion;
			}
			// A non-matching target version yields null, not false.
			return default(bool?);
		}
		return default(bool?);
	}
}
