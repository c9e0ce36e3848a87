/*
 * Maps portable-library profile names to the framework version they belong to by scanning the
 * reference assemblies folder once, lazily, and exposes that map through TryGetVersion. Reference
 * assemblies for a portable target come only from the supplied SDK directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using PostSharp.CodeModel;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Sdk.Extensibility.Platforms;

internal abstract class NetPortablePlatformInfo : PlatformInfo
{
	private static readonly string referenceAssembliesPath = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? Environment.GetEnvironmentVariable("ProgramFiles"), "Reference Assemblies", "Microsoft", "Framework", ".NETPortable");

	/// <summary>
	/// Built on the first TryGetVersion call. A folder named v4.6 parses to version 4.6, and each
	/// subfolder of its Profile directory maps to 4.6. Dictionary.Add throws if one profile name
	/// appears under two versions.
	/// </summary>
	private static readonly Lazy<IReadOnlyDictionary<string, Version>> versionPerProfile = new Lazy<IReadOnlyDictionary<string, Version>>(delegate
	{
		Dictionary<string, Version> dictionary = new Dictionary<string, Version>();
		if (!Directory.Exists(referenceAssembliesPath))
		{
			return dictionary;
		}
		IEnumerable<string> directories = Directory.EnumerateDirectories(referenceAssembliesPath, "v*");
		foreach (string text in directories)
		{
			if (Version.TryParse(Path.GetFileName(text).Substring(1), out var result))
			{
				string path = Path.Combine(text, "Profile");
				if (Directory.Exists(path))
				{
					IEnumerable<string> directories2 = Directory.EnumerateDirectories(path);
					foreach (string text2 in directories2)
					{
						dictionary.Add(Path.GetFileName(text2), result);
					}
				}
			}
		}
		return dictionary;
	});

	internal NetPortablePlatformInfo(PlatformInfoFactory factory, FrameworkName frameworkName)
		: base(factory, frameworkName, AssemblyProcessorArchitecture.None)
	{
	}

	public static bool TryGetVersion(string profile, out Version? version)
	{
		return versionPerProfile.Value.TryGetValue(profile, out version);
	}

	private protected override IEnumerable<FrameworkProjectReference>? GetReferenceAssemblies(IPlatformContext platformContext, IReadOnlyList<string>? sdkReferenceDirectories)
	{
		// Without SDK directories this returns null rather than an empty sequence.
		if (sdkReferenceDirectories == null)
		{
			return null;
		}
		return GetAssembliesInDirectories(sdkReferenceDirectories);
	}
}
