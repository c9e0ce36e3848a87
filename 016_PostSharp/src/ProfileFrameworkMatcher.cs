/*
 * Decides whether a portable-profile platform can run on a given runtime framework by scanning the
 * profile's SupportedFrameworks XML files for an identifier and an inclusive version range that
 * match the runtime. IsCompatible is the entry point: it parses the runtime element and, for the
 * source platform, memoizes CheckCompatibility's answer per pair of platform version and runtime
 * framework name in a lazily created dictionary. A null answer means the rule has no opinion, true
 * means a listed framework matched, and false means the profile was scanned and nothing matched.
 */
using PostSharp;
using PostSharp.Extensibility;
using System.Collections.Generic;
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Xml.Linq;

/// <summary>
/// Implementation of the <see cref="FrameworkCompatibilityRule"/> that handles targeting portable platforms.
/// </summary>
internal sealed class ProfileFrameworkMatcher : FrameworkCompatibilityRule
{
    private readonly TargetFrameworkBase sourcePlatform;
    /// <summary>
    /// When set, only platform elements whose version equals this exactly are examined; null
    /// accepts every version.
    /// </summary>
    private readonly Version minimumTargetFrameworkVersion;
    /// <summary>
    /// Created on the first IsCompatible call; null answers are stored too, so undetermined results
    /// are not recomputed.
    /// </summary>
    private Dictionary<Tuple<Version, FrameworkName>, bool?> cache;

    public override TargetFrameworkBase SourceFramework
    {
        get
        {
            return this.sourcePlatform;
        }
    }

    public override TargetFrameworkBase TargetFramework
    {
        get
        {
            // A null target lets this rule be consulted for any runtime framework.
            return null; // any framework is supported
        }
    }

    public ProfileFrameworkMatcher(TargetFrameworkBase frameworkWithProfiles, Version version = null)
    {
        this.sourcePlatform = frameworkWithProfiles;
        this.minimumTargetFrameworkVersion = version;
        this.cache = null;
    }

    public override bool? IsCompatible(TargetFrameworkBase platform, XElement platformFrameworkElement, TargetFrameworkBase runtime, XElement runtimeFrameworkElement)
    {
        var runtimeFrameworkName = FrameworkParser.GetFrameworkName(runtimeFrameworkElement);

        if (this.cache == null)
            this.cache = new Dictionary<Tuple<Version, FrameworkName>, bool?>();

        bool? result;
        // Other platforms bypass the cache, and CheckCompatibility answers null for them.
        if (platform != this.sourcePlatform)
            return CheckCompatibility(platform, platformFrameworkElement, runtimeFrameworkName);
        // For example, platform version 4.0 with runtime .NETFramework 4.5 forms one key, so the
        // profile directories are scanned only once for that pair.
        var cacheKey = Tuple.Create(FrameworkParser.GetVersion(platformFrameworkElement), runtimeFrameworkName);
        if (!this.cache.TryGetValue(cacheKey, out result))
        {
            result = CheckCompatibility(platform, platformFrameworkElement, runtimeFrameworkName);
            this.cache[cacheKey] = result;
        }

        return result;
    }

    private bool? CheckCompatibility(TargetFrameworkBase platform, XElement platformFrameworkElement, FrameworkName runtimeFrameworkName)
    {
        if (platform == this.sourcePlatform)
        {
            // This is an equality test, so with the field set to 4.0 a platform element of version
            // 4.5 falls through to null.
            if (this.minimumTargetFrameworkVersion == null || this.minimumTargetFrameworkVersion == FrameworkParser.GetVersion(platformFrameworkElement))
            {
                var frameworkBaseDir = platform.ReadProfileDirectory(platformFrameworkElement);
                // A missing profile directory yields null rather than false, leaving the decision
                // open.
                if (frameworkBaseDir == null || !Directory.Exists(frameworkBaseDir))
                    return null;

                var dirs = Directory.GetDirectories(frameworkBaseDir);
                foreach (var dir in dirs)
                {
                    // Each subdirectory of the profile directory is expected to hold its own
                    // SupportedFrameworks folder.
                    var supportedFramewoksDir = Path.Combine(dir, "SupportedFrameworks");
                    foreach (var file in Directory.GetFiles(supportedFramewoksDir, "*.xml"))
                    {
                        XDocument doc;
                        try
                        {
                            doc = XDocument.Parse(File.ReadAllText(file));
                        }
                        catch (Exception ex)
                        {
                            // Malformed XML is reported as PS0218 with the file path and error
                            // text, then skipped so the remaining files are still checked.
                            CoreMessageSource.Instance.Write(MessageLocation.Unknown, SeverityType.Error, "PS0218", new object[] { file, ex.Message });
                            continue;
                        }
                        if (doc.Root == null)
                            continue;

                        var identifierAttribute = doc.Root.Attribute("Identifier");
                        if (identifierAttribute == null)
                            continue;

                        var minimumVersionAttribute = doc.Root.Attribute("MinimumVersion");
                        var maximumVersionAttribute = doc.Root.Attribute("MaximumVersion");
                        var supportedFrameworkIdentifier = identifierAttribute.Value;
                        Version minimumVersion;
                        Version maximumVersion;
                        try
                        {
                            // An absent or empty bound means unbounded; a value Version cannot
                            // parse throws, and the whole file is skipped.
                            minimumVersion = minimumVersionAttribute != null ? (string.IsNullOrEmpty(minimumVersionAttribute.Value)? null : new Version(minimumVersionAttribute.Value)) : null;
                            maximumVersion = maximumVersionAttribute != null ? (string.IsNullOrEmpty(maximumVersionAttribute.Value) ? null : new Version(maximumVersionAttribute.Value)) : null;
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        // The identifier comparison is ordinal and case-sensitive, and both bounds
                        // are inclusive: MinimumVersion 4.0.3 without MaximumVersion and runtime
                        // .NETFramework 4.5 gives true.
                        if (supportedFrameworkIdentifier == runtimeFrameworkName.Identifier && (minimumVersion == null || runtimeFrameworkName.Version >= minimumVersion) && (maximumVersion == null || runtimeFrameworkName.Version <= maximumVersion))
                            return true;
                    }
                }

                // Reached only after no file in any profile subdirectory matched.
                return false;
            }
        }

        return null;
    }
}
