/*
 * Works out which installed .NET Core SDK and runtime a build should use by running dotnet.exe and
 * reading its output. CheckSdkVersionCompatibility checks the SDK against a minimum version.
 * GetToolsRuntimeVersion first calls ReadInstalledRuntimeVersions, which fills the static version
 * tables once per process. It then picks a version from the user override, from the highest stable
 * runtime, from a per-target-framework cache, or from FindBestVersion, in that order of
 * precedence. The static tables and cache are shared by every instance, so one successful read
 * serves all later builds in the same process.
 */
namespace PostSharp.Compiler.Client;

using NuGet.Frameworks;
using NuGet.Versioning;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

internal class NetCoreCliHelper
{
    /// <summary>
    /// Supplies the SDK and tools runtime version properties, the target framework and the logger.
    /// </summary>
    private readonly BuildClient buildClient;
    /// <summary>
    /// Keyed by the raw target framework string, so differently spelled monikers for the same
    /// framework get separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, NetCoreRuntimeInfo> netCoreRuntimeCache = new();
    /// <summary>
    /// Holds only Microsoft.NETCore.App runtimes of version 2.1 or later. Each value keeps the
    /// directory and the position in the listing.
    /// </summary>
    private static readonly Dictionary<NuGetVersion, NetCoreRuntimeInfo> installedRuntimeVersions = new();
    /// <summary>
    /// The last stable (non-prerelease) runtime in the listing order, not the largest by
    /// comparison. It stays null if no stable runtime was listed.
    /// </summary>
    private static NuGetVersion? highestRuntimeVersion;
    /// <summary>
    /// Only ever set to true. A failed read leaves it null, so the next call runs the tool again.
    /// </summary>
    private static bool? installedRuntimeVersionsResult;

    public NetCoreCliHelper(BuildClient buildClient)
    {
        this.buildClient = buildClient;
    }

    /// <summary>
    /// Returns false both when the SDK is too old or undetectable and when the tool cannot be run.
    /// Callers cannot tell these cases apart from the result alone.
    /// </summary>
    public bool CheckSdkVersionCompatibility()
    {
        NuGetVersion? sdkVersion = null;

        // A property value that is set but does not parse is ignored, and the tool is queried
        // instead.
        if (!string.IsNullOrEmpty(this.buildClient.NetCoreSdkVersion) &&
            NuGetVersion.TryParse(this.buildClient.NetCoreSdkVersion, out sdkVersion))
        {
            // The SDK version was read from a property.
        }
        else if (ToolInvocationHelper.InvokeTool(
                     this.buildClient.Logger,
                     "dotnet.exe",
                     "--version",
                     null,
                     out int exitCode,
                     out string stdOut))
        {
            // If the output does not parse, sdkVersion stays null and the warning below is
            // reported instead of an error.
            NuGetVersion.TryParse(stdOut, out sdkVersion);
        }
        else
        {
            this.buildClient.Logger.LogError(
                $"Tool returned error while detecting .NET Core SDK version (Error={exitCode}): {stdOut}");
            return false;
        }

        // Undetectable is a warning rather than an error, but it still returns false.
        if (sdkVersion == null)
        {
            this.buildClient.Logger.LogWarning(
                $"Unable to detect .NET Core SDK Version. PostSharp supports .NET Core SDK {NetCoreConstants.MinimumSupportedSdkVersion} or later. The build may fail on older versions.");
            return false;
        }

        if (sdkVersion < NetCoreConstants.MinimumSupportedSdkVersion)
        {
            this.buildClient.Logger.LogError(
                $"Detected .NET Core SDK {sdkVersion.ToNormalizedString()}. PostSharp supports .NET Core SDK {NetCoreConstants.MinimumSupportedSdkVersion} or later. The build may fail on older versions.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Gets the latest suitable runtime version to be used with the .NET Core SDK used by the current build.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="runtimeVersion">The runtime version, or <c>null</c> if the latest suitable runtime version could not
    /// be determined.</param>
    /// <param name="runtimeDirectory">The directory that contains the runtime version of <paramref name="runtimeVersion"/>.</param>
    /// <returns>True if the runtime version was successfully determined, otherwise false.</returns>
    public bool GetToolsRuntimeVersion(
        CancellationToken cancellationToken,
        out NuGetVersion? runtimeVersion,
        out string? runtimeDirectory)
    {
        runtimeVersion = null;
        runtimeDirectory = null;

        this.buildClient.Logger.LogVerbose(
            "Detecting a suitable .NET Core tools runtime version for {0}.",
            this.buildClient.TargetFramework);

        // The installed version tables must be filled before any branch below reads them.
        if (!this.ReadInstalledRuntimeVersions())
        {
            return false;
        }

        NuGetFramework targetFramework = NuGetFramework.Parse(this.buildClient.TargetFramework);
        NetCoreRuntimeInfo runtimeInfo;

        // Precedence: the explicit override wins, then non-.NETCoreApp targets, then the cache,
        // then a computed best match. The last three branches all fall through to the shared
        // lookup and caching at the end.
        if (!string.IsNullOrEmpty(this.buildClient.ToolsRuntimeVersion))
        {
            this.buildClient.Logger.LogVerbose(
                "User override: {0}.",
                this.buildClient.ToolsRuntimeVersion);

            if (!NuGetVersion.TryParse(
                    this.buildClient.ToolsRuntimeVersion, out NuGetVersion? userOverriddenVersion))
            {
                this.buildClient.Logger.LogError(
                    "Invalid value \"{0}\" of the ToolsRuntimeVersion property: Unable to parse.",
                    this.buildClient.ToolsRuntimeVersion);
                return false;
            }

            // A zero patch is read as "any patch of this major.minor". For example, both "3.1" and
            // "3.1.0" select whichever matching 3.1.x runtime was listed last by dotnet, going by
            // Order.
            if (userOverriddenVersion.Patch == 0)
            {
                // With no match, FirstOrDefault returns the default struct, whose Version is null.
                // The check below relies on that.
                runtimeVersion = installedRuntimeVersions.Values
                    .Where(v => v.Version.Major == userOverriddenVersion.Major
                     && v.Version.Minor == userOverriddenVersion.Minor)
                    .OrderByDescending(v => v.Order)
                    .FirstOrDefault().Version;

                if (runtimeVersion == null)
                {
                    this.buildClient.Logger.LogError(
                        "Invalid value \"{0}\" of the ToolsRuntimeVersion property: No runtime version with a matching minor version installed. Please install the runtime, then restart Visual Studio.",
                        this.buildClient.ToolsRuntimeVersion);
                    return false;
                }

                this.buildClient.Logger.LogVerbose(
                    "The highest minor version available is: {0}.",
                    runtimeVersion);
            }
            else
            {
                // An exact override with a non-zero patch must match an installed version exactly;
                // no nearby version is substituted.
                if (!installedRuntimeVersions.ContainsKey(userOverriddenVersion))
                {
                    this.buildClient.Logger.LogError(
                        "Invalid value \"{0}\" of the ToolsRuntimeVersion property: The runtime version is not installed. Please install the runtime, then restart Visual Studio.",
                        this.buildClient.ToolsRuntimeVersion);
                    return false;
                }

                runtimeVersion = userOverriddenVersion;
            }
        }
        else if (targetFramework.Framework != FrameworkConstants.FrameworkIdentifiers.NetCoreApp)
        {
            this.buildClient.Logger.LogVerbose(
                "Target framework is not .NETCoreApp: using the default .NET Core runtime version.");
            runtimeVersion = highestRuntimeVersion;
        }
        else if (netCoreRuntimeCache.TryGetValue(
                 this.buildClient.TargetFramework,
                 out NetCoreRuntimeInfo cachedValue))
        {
            this.buildClient.Logger.LogMessage(
                "Using cached runtime {0}.",
                cachedValue);
            runtimeVersion = cachedValue.Version;
            runtimeDirectory = cachedValue.Directory;
            return true;
        }
        else
        {
            runtimeVersion = this.FindBestVersion(targetFramework);

            if (runtimeVersion == null)
            {
                return false;
            }
        }

        // Every branch that reaches here resolves its chosen version to the stored entry for that
        // version, which supplies the directory.
        if (!installedRuntimeVersions.TryGetValue(runtimeVersion!, out runtimeInfo))
        {
            this.buildClient.Logger.LogError(
                "Could not find the .NET Core runtime version {0}. Please install the runtime, then restart Visual Studio.",
                runtimeVersion);
            return false;
        }

        this.buildClient.Logger.LogVerbose(
            "Detected runtime version {0} in directory {1}.",
            runtimeInfo.Version,
            runtimeInfo.Directory);

        // This stores the result even when it came from the override or the non-.NETCoreApp
        // branch. Those branches are checked before the cache, so they never read it back.
        netCoreRuntimeCache[this.buildClient.TargetFramework] = runtimeInfo;
        runtimeVersion = runtimeInfo.Version;
        runtimeDirectory = runtimeInfo.Directory;
        return true;
    }

    private NuGetVersion? FindBestVersion(NuGetFramework targetFramework)
    {
        // Targets below 2.1 are raised to 2.1.0, matching the 2.1 floor applied when runtimes are
        // read.
        var targetVersion = new NuGetVersion(targetFramework.Version);

        if (targetVersion.Major < 2 || (targetVersion.Major == 2 && targetVersion.Minor < 1))
        {
            targetVersion = new NuGetVersion(2, 1, 0);
        }

        // The "0" prerelease label makes the lowest possible prerelease of major.minor.0. For
        // netcoreapp3.1 this gives 3.1.0-0, while afterVersion is 3.2.0.
        var targetPrereleaseVersion = new NuGetVersion(targetVersion.Major, targetVersion.Minor, 0, "0");
        var afterVersion = new NuGetVersion(targetVersion.Major, targetVersion.Minor + 1, 0);

        // The three ranges are tried in order and the first non-null match wins. The first two
        // stay within the target's major.minor (3.1.0 or 3.1.0-0 up to, but not including, 3.2.0).
        // The last one has no upper bound. Each FloatRange decides which match FindBestMatch
        // prefers within its range.
        var safeRange = new VersionRange(targetVersion, true, afterVersion, false, new FloatRange(NuGetVersionFloatBehavior.Major));
        var prereleaseRange = new VersionRange(targetPrereleaseVersion, true, afterVersion, false, new FloatRange(NuGetVersionFloatBehavior.Prerelease));
        var anyRange = new VersionRange(targetPrereleaseVersion, true, null, true, new FloatRange(NuGetVersionFloatBehavior.AbsoluteLatest));

        NuGetVersion? bestVersion = safeRange.FindBestMatch(installedRuntimeVersions.Keys)
                                    ?? prereleaseRange.FindBestMatch(installedRuntimeVersions.Keys)
                                    ?? anyRange.FindBestMatch(installedRuntimeVersions.Keys);

        this.buildClient.Logger.LogVerbose("Target version: {0}.", targetVersion);
        this.buildClient.Logger.LogVerbose("Target prerelease version: {0}.", targetPrereleaseVersion);
        this.buildClient.Logger.LogVerbose("Next version: {0}.", afterVersion);
        this.buildClient.Logger.LogVerbose("Best version: {0}.", bestVersion);

        // Only reached when no installed runtime at or above the target prerelease floor exists at
        // all.
        if (bestVersion == null)
        {
            this.buildClient.Logger.LogError(
                $"Could not find a suitable version of the .NET Core runtime. The requested version is {targetVersion}. Please install the runtime, then restart Visual Studio.");
            return null;
        }

        return bestVersion;
    }

    /// <summary>
    /// Order is the zero-based position of the entry among the accepted runtime lines. It is used
    /// to prefer the later-listed runtime when an override gives only major.minor.
    /// </summary>
    private struct NetCoreRuntimeInfo
    {
        public readonly NuGetVersion Version;
        public readonly string Directory;
        public readonly int Order;

        public NetCoreRuntimeInfo(NuGetVersion version, string directory, int order)
        {
            this.Version = version;
            this.Directory = directory;
            this.Order = order;
        }
    }

    /// <summary>
    /// Reads the list of runtime versions installed on the build machine and populates
    /// <see cref="installedRuntimeVersions"/> and <see cref="highestRuntimeVersion"/>.
    /// </summary>
    /// <returns>True if the list of versions was read successfully,
    /// false otherwise and build errors are logged.</returns>
    private bool ReadInstalledRuntimeVersions()
    {
        // Success is cached for the process; failures are not, so each later call retries.
        if (installedRuntimeVersionsResult == true)
        {
            // Already succeeded in a previous attempt.
            return true;
        }

        this.buildClient.Logger.LogVerbose("Getting list of installed .NET Core runtimes.");

        string? stdOut;

        try
        {
            if (!ToolInvocationHelper.InvokeTool(
                    this.buildClient.Logger,
                    "dotnet.exe",
                    "--list-runtimes",
                    null,
                    out int exitCode,
                    out stdOut))
            {
                // An exit code of 1 is reported as the tool not supporting the argument. Any other
                // failure code gets the generic message with the tool output.
                if (exitCode == 1)
                {
                    this.buildClient.Logger.LogError(
                        $"The version of dotnet.exe installed on your computer does not support the {{0}} argument. Please install .NET Core SDK {NetCoreConstants.MinimumSupportedSdkVersion} or later.",
                        "--list-runtimes");
                    return false;
                }

                this.buildClient.Logger.LogError(
                    "Invocation of \"{0} {1}\" failed with exit code {2}. Tool output:\n{3}",
                    "dotnet.exe", "--list-runtimes", exitCode, stdOut);
                return false;
            }
        }
        catch (Win32Exception e) when (e.ErrorCode == unchecked((int)0x80004005))
        {
            this.buildClient.Logger.LogError(
                ".NET Core SDK is not installed on your computer or the current value of PATH environment values does not contain .NET Core SDK directory. Please install .NET Core SDK 2.1.300 or later.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(stdOut))
        {
            this.buildClient.Logger.LogError(
                "\"{0} {1}\" did not return any output.", "dotnet.exe", "--list-runtimes");
            return false;
        }

        // Each line is expected to contain a name, a space, a version, a space, and a directory in
        // square brackets. For a line "Microsoft.NETCore.App 3.1.2 [D]", the runtime directory
        // becomes D combined with "3.1.2".
        var versionRegex = new Regex(
            @"(?<name>[^ ]*) (?<version>[^ ]*) \[(?<directory>[^\]]*)\]");

        var order = 0;
        foreach (var line in stdOut.Split('\n'))
        {
            var trimmed = line.Trim();

            if (trimmed.Length == 0)
            {
                continue;
            }

            var match = versionRegex.Match(trimmed);

            // A single unparseable non-blank line aborts the whole read. Entries already added
            // stay in the static table.
            if (!match.Success)
            {
                this.buildClient.Logger.LogError(
                    $"Cannot parse the output of 'dotnet {"--list-runtimes"}': invalid line: {{0}}", line);
                return false;
            }

            var name = match.Groups["name"].Value;
            var directory = match.Groups["directory"].Value;
            var versionString = match.Groups["version"].Value;

            this.buildClient.Logger.LogVerbose(
                "Detected {0} runtime version {1} under \"{2}\".", name, versionString, directory);

            // Other shared frameworks, such as ASP.NET Core, are logged but not recorded.
            if (name != "Microsoft.NETCore.App")
            {
                continue;
            }

            // Parse throws on an invalid version string rather than logging an error.
            var version = NuGetVersion.Parse(versionString);

            if (version.Major < 2 || (version.Major == 2 && version.Minor < 1))
            {
                continue;
            }

            // An empty Release label means a stable version, so each stable line overwrites the
            // previous value.
            if (version.Release == "")
            {
                highestRuntimeVersion = version;
            }

            // order is incremented only for accepted runtimes, so skipped lines leave no gaps.
            var runtimeInfo = new NetCoreRuntimeInfo(version, Path.Combine(directory, version.ToString()), order++);

            // A repeat with the same directory, ignoring case, is tolerated. This also covers
            // re-reading after an earlier failed attempt left entries behind. The same version in
            // a different directory is an error.
            if (installedRuntimeVersions.TryGetValue(version, out NetCoreRuntimeInfo existingRuntime))
            {
                if (StringComparer.InvariantCultureIgnoreCase.Equals(existingRuntime.Directory, runtimeInfo.Directory))
                {
                    this.buildClient.Logger.LogVerbose("Skipping, this version was already seen.");
                }
                else
                {
                    this.buildClient.Logger.LogError(
                        $"Detected duplicate version {version}. Already seen version directory {existingRuntime.Directory}.");
                    return false;
                }
            }
            else
            {
                installedRuntimeVersions.Add(version, runtimeInfo);
            }
        }

        installedRuntimeVersionsResult = true;
        return true;
    }
}
