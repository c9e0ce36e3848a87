/*
 * Finds the installed .NET Core SDK and runtimes by running dotnet.exe and parsing its output,
 * then picks which runtime version and directory the build client's tools should use.
 * ReadInstalledRuntimeVersions must succeed before any lookup: it fills a static map of
 * Microsoft.NETCore.App versions, which every instance shares. GetToolsRuntimeVersion either
 * honours a user override or calls FindBestVersion. FindBestVersion maps the target framework to a
 * baseline version and searches a series of ever wider version ranges. Each result is cached per
 * target framework string.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using NuGet.Frameworks;
using NuGet.Versioning;
using PostSharp.Compiler.Client;
using System.IO;
using System.ComponentModel;

namespace PostSharp.Compiler.Client
{
    internal class NetCoreConstants
    {
        /// <summary>
        /// CheckSdkVersionCompatibility compares the detected SDK version against this value, so
        /// 2.1.403 fails and 2.1.500 passes.
        /// </summary>
        public static readonly NuGetVersion MinimumSupportedSdkVersion = NuGetVersion.Parse("2.1.500");

        public const string DotNetCliExecutable = "dotnet.exe";

        public const string DotNetCliGetVersion = "--version";
        public const string DotNetCliListRuntimes = "--list-runtimes";
        public const string NetCoreBuildRuntimeName = "Microsoft.NETCore.App";
    }

    internal class NetCoreCliHelper
    {
        private readonly BuildClient buildClient;

        public NetCoreCliHelper(BuildClient buildClient)
        {
            this.buildClient = buildClient;
        }

        /// <summary>
        /// Maps a target framework string to its chosen runtime for the whole process. Both the
        /// override path and the automatic path write it, but only the automatic path reads it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, NetCoreRuntimeInfo> netCoreRuntimeCache
            = new ConcurrentDictionary<string, NetCoreRuntimeInfo>();

        private static NuGetVersion highestRuntimeVersion;
        /// <summary>
        /// Filled by ReadInstalledRuntimeVersions, keyed by version; a version listed twice keeps
        /// its later entry.
        /// </summary>
        private static readonly Dictionary<NuGetVersion, NetCoreRuntimeInfo> installedRuntimeVersions
            = new Dictionary<NuGetVersion, NetCoreRuntimeInfo>();
        /// <summary>
        /// Set to true only after a complete successful parse; after a failure it stays null, so
        /// the next call runs dotnet again.
        /// </summary>
        private static bool? installedRuntimeVersionsResult;

        private struct NetCoreRuntimeInfo
        {
            public readonly NuGetVersion Version;
            public readonly string Directory;

            /// <summary>
            /// A positional order of dirs.
            /// </summary>
            public readonly int Order;

            public NetCoreRuntimeInfo(NuGetVersion version, string directory, int order)
            {
                this.Version = version;
                this.Directory = directory;
                this.Order = order;
            }
        }

        /// <summary>
        /// Uses the client's NetCoreSdkVersion when it parses, and otherwise runs "dotnet
        /// --version". Returns false with a warning when no version can be found, and false with an
        /// error when the version is below the minimum.
        /// </summary>
        public bool CheckSdkVersionCompatibility()
        {

            NuGetVersion sdkVersion = null;

            if (!string.IsNullOrEmpty(this.buildClient.NetCoreSdkVersion))
            {
                NuGetVersion.TryParse(this.buildClient.NetCoreSdkVersion, out sdkVersion);
            }

            if (sdkVersion == null)
            {
                if (!ToolInvocationHelper.InvokeTool(
                    this.buildClient.Logger,
                    NetCoreConstants.DotNetCliExecutable,
                    NetCoreConstants.DotNetCliGetVersion,
                    null,
                    out int exitCode,
                    out string toolOutput))
                {
                    this.buildClient.Logger.LogError($"Tool returned error while detecting .NET Core SDK version (Error={exitCode}): {toolOutput}");

                    return false;
                }

                // A failed parse leaves sdkVersion null, which leads to the warning branch below.
                NuGetVersion.TryParse(toolOutput, out sdkVersion);
            }

            if (sdkVersion == null)
            {
                this.buildClient.Logger.LogWarning(
                    $"Unable to detect .NET Core SDK Version. " +
                    $"PostSharp supports .NET Core SDK {NetCoreConstants.MinimumSupportedSdkVersion} or " +
                    $"later. The build may fail on older versions.");

                return false;
            }
            else if (sdkVersion < NetCoreConstants.MinimumSupportedSdkVersion)
            {
                this.buildClient.Logger.LogError(
                    $"Detected .NET Core SDK {sdkVersion.ToNormalizedString()}. " +
                    $"PostSharp supports .NET Core SDK {NetCoreConstants.MinimumSupportedSdkVersion} or " +
                    $"later. The build may fail on older versions.");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves the runtime in this order: load the installed list, then take the user override
        /// if set, or else the cached entry or FindBestVersion. The chosen version must then exist
        /// in the installed map so its directory can be returned. Both outputs stay null on every
        /// false return.
        /// </summary>
        public bool GetToolsRuntimeVersion(
            CancellationToken cancellationToken,
            out NuGetVersion runtimeVersion,
            out string runtimeDirectory)
        {
            runtimeVersion = null;
            runtimeDirectory = null;

            this.buildClient.Logger.LogVerbose("Detecting a suitable .NET Core tools runtime version for {0}.", this.buildClient.TargetFramework);

            if (!this.ReadInstalledRuntimeVersions())
            {
                return false;
            }

            var currentTargetFramework = NuGetFramework.Parse(this.buildClient.TargetFramework);

            NetCoreRuntimeInfo runtimeInfo;

            // User override?
            if (!string.IsNullOrEmpty(this.buildClient.ToolsRuntimeVersion))
            {
                this.buildClient.Logger.LogVerbose("User override: {0}.", this.buildClient.ToolsRuntimeVersion);

                if (!NuGetVersion.TryParse(this.buildClient.ToolsRuntimeVersion, out NuGetVersion userOverriddenVersion))
                {
                    this.buildClient.Logger.LogError(
                        "Invalid value \"{0}\" of the ToolsRuntimeVersion property: Unable to parse.",
                        this.buildClient.ToolsRuntimeVersion);
                    return false;
                }

                // If the version is specified only as major.minor (no revision, typically because of wildcards),
                // we search for an actual match.
                if (userOverriddenVersion.Patch == 0 && this.buildClient.ToolsRuntimeVersion.Split('.').Length < 3)
                {
                    // Picks by Order rather than by version number: with 3.1.10 at order 2 and
                    // 3.1.22 at order 5, it picks 3.1.22. With no match, FirstOrDefault returns
                    // the default struct, whose Version is null, which triggers the error below.
                    runtimeVersion = installedRuntimeVersions.Values
                                         .Where(v => v.Version.Major == userOverriddenVersion.Major && v.Version.Minor == userOverriddenVersion.Minor)
                                         .OrderByDescending(v => v.Order)
                                         .FirstOrDefault().Version;

                    if (runtimeVersion == null)
                    {
                        this.buildClient.Logger.LogError(
                            "Invalid value \"{0}\" of the ToolsRuntimeVersion property:" +
                            " No runtime version with a matching minor version installed. Please install the runtime, then restart Visual Studio.",
                            this.buildClient.ToolsRuntimeVersion);
                        return false;

                    }

                    this.buildClient.Logger.LogVerbose("The highest minor version available is: {0}.", runtimeVersion);
                }
                else
                {
                    if (!installedRuntimeVersions.ContainsKey(userOverriddenVersion))
                    {
                        this.buildClient.Logger.LogError(
                            "Invalid value \"{0}\" of the ToolsRuntimeVersion property:" +
                            " The runtime version is not installed. Please install the runtime, then restart Visual Studio.",
                            this.buildClient.ToolsRuntimeVersion);
                        return false;
                    }

                    runtimeVersion = userOverriddenVersion;
                }
            }
            else
            {
                // A cache hit returns at once and skips the installed-map check below.
                if (netCoreRuntimeCache.TryGetValue(this.buildClient.TargetFramework, out runtimeInfo))
                {
                    this.buildClient.Logger.LogMessage("Using cached runtime {0}.", runtimeInfo);

                    runtimeVersion = runtimeInfo.Version;
                    runtimeDirectory = runtimeInfo.Directory;
                    return true;
                }

                runtimeVersion = FindBestVersion(this.buildClient.Logger, currentTargetFramework, installedRuntimeVersions.Keys);

                if (runtimeVersion == null)
                {
                    return false;
                }
            }

            // This lookup also supplies the directory for versions found by the wildcard search or
            // by FindBestVersion.
            if (!installedRuntimeVersions.TryGetValue(runtimeVersion, out runtimeInfo))
            {
                this.buildClient.Logger.LogError(
                    "Could not find the .NET Core runtime version {0}." +
                    " Please install the runtime, then restart Visual Studio.",
                    runtimeVersion);
                return false;
            }

            this.buildClient.Logger.LogVerbose("Detected runtime version {0} in directory {1}.", runtimeInfo.Version, runtimeInfo.Directory);
            netCoreRuntimeCache[this.buildClient.TargetFramework] = runtimeInfo;

            runtimeVersion = runtimeInfo.Version;
            runtimeDirectory = runtimeInfo.Directory;
            return true;
        }
        
        /// <summary>
        /// Returns null and logs an error when no installed version fits. The logger may be null,
        /// since every call to it uses ?..
        /// </summary>
        public static NuGetVersion FindBestVersion(ILogger logger, NuGetFramework targetFramework, IEnumerable<NuGetVersion> installedRuntimeVersions)
        {
            NuGetVersion netcoreappVersion = null;

            // netstandard below 2.1 maps to the compiler's own netcoreapp version, and 2.1 or
            // above maps to 3.0.0.
            if (targetFramework.Framework == FrameworkConstants.FrameworkIdentifiers.NetStandard)
            {
                if (targetFramework.Version < new Version(2, 1))
                {
                    netcoreappVersion = new NuGetVersion(BuildClient.CompilerNetCoreTargetFramework.Version);
                }
                else
                {
                    netcoreappVersion = new NuGetVersion(3, 0, 0);
                }
            }
            else if (targetFramework.Framework == FrameworkConstants.FrameworkIdentifiers.NetCoreApp)
            {
                // Targets older than the compiler's framework are raised to it; otherwise
                // major.minor is kept with patch 0, so netcoreapp3.1 becomes 3.1.0.
                if (targetFramework.Version < BuildClient.CompilerNetCoreTargetFramework.Version)
                {
                    netcoreappVersion = new NuGetVersion(BuildClient.CompilerNetCoreTargetFramework.Version);
                }
                else
                {
                    netcoreappVersion = new NuGetVersion(targetFramework.Version.Major, targetFramework.Version.Minor, 0);
                }
            }
            else if (targetFramework.Framework == FrameworkConstants.FrameworkIdentifiers.Net)
            {
                if (targetFramework.Version < new Version(4, 8))
                {
                    netcoreappVersion = new NuGetVersion(BuildClient.CompilerNetCoreTargetFramework.Version);
                }
                else
                {
                    netcoreappVersion = new NuGetVersion(3, 0, 0);
                }
            }

            logger?.LogVerbose("Determined runtime version: {0}.", netcoreappVersion);

            NuGetVersion bestVersion;

            if (netcoreappVersion != null)
            {
                // The release label "0" sorts below every other prerelease label, so 3.1.0-0 is
                // the lowest prerelease of 3.1.0. The range 3.1.0-0 to 3.2.0-0 therefore covers
                // all 3.1 prereleases.
                var netcoreappPrereleaseVersion = new NuGetVersion(
                    netcoreappVersion.Major,
                    netcoreappVersion.Minor,
                    0,
                    "0");

                var netcoreappNextPrereleaseMinorVersion = new NuGetVersion(
                    netcoreappVersion.Major,
                    netcoreappVersion.Minor + 1,
                    0,
                    "0");

                var netcoreappNextMinorVersion = new NuGetVersion(
                    netcoreappVersion.Major,
                    netcoreappVersion.Minor + 1,
                    0);

                var netcoreappNextMajorVersion = new NuGetVersion(
                    netcoreappVersion.Major + 1,
                    0,
                    0);

                logger?.LogVerbose("Target prerelease version: {0}.", netcoreappPrereleaseVersion);
                logger?.LogVerbose("Next minor prerelease version: {0}.", netcoreappNextPrereleaseMinorVersion);
                logger?.LogVerbose("Next minor version: {0}.", netcoreappNextMinorVersion);
                logger?.LogVerbose("Next major ersion: {0}.", netcoreappNextMajorVersion);

                // Lazy together with ?? means each wider search runs only if the earlier ones
                // found nothing. A null upper bound with an inclusive flag means no upper limit.
                Lazy<NuGetVersion> within3LTS = new Lazy<NuGetVersion>(() => FindBestMatchingRuntimeVersion(
                    new VersionRange(netcoreappVersion, true, netcoreappNextMinorVersion, false),
                    installedRuntimeVersions,
                    false));

                Lazy<NuGetVersion> greaterThan3LTS = new Lazy<NuGetVersion>(() => FindBestMatchingRuntimeVersion(
                    new VersionRange(netcoreappVersion, true, netcoreappNextMajorVersion, false),
                    installedRuntimeVersions,
                    false));

                Lazy<NuGetVersion> anyGreaterThan3LTS = new Lazy<NuGetVersion>(() => FindBestMatchingRuntimeVersion(
                    new VersionRange(netcoreappVersion, true, null, true),
                    installedRuntimeVersions,
                    false));

                Lazy<NuGetVersion> within3LTSPrerelease = new Lazy<NuGetVersion>(() => FindBestMatchingRuntimeVersion(
                    new VersionRange(netcoreappPrereleaseVersion, true, netcoreappNextPrereleaseMinorVersion, false),
                    installedRuntimeVersions,
                    true));

                Lazy<NuGetVersion> anyGreaterThan3LTSPrerelease = new Lazy<NuGetVersion>(() => FindBestMatchingRuntimeVersion(
                    new VersionRange(netcoreappPrereleaseVersion, true, null, true),
                    installedRuntimeVersions,
                    true));

                // Tries, in order: stable within the same major.minor, stable within the same
                // major, any higher stable, then prereleases of the same minor, then any higher
                // prerelease. For a 3.1.0 target with 3.1.5 and 5.0.0 installed, the result is
                // 3.1.5; with only 5.0.0 installed, it is 5.0.0.
                bestVersion = within3LTS.Value ?? greaterThan3LTS.Value ?? anyGreaterThan3LTS.Value ??
                    within3LTSPrerelease.Value ?? anyGreaterThan3LTSPrerelease.Value;

            }
            else
            {
                // With no baseline, any stable version at or above the compiler's framework
                // version wins, with prereleases as the fallback.
                Lazy<NuGetVersion> anyGreaterThan2LTS = new Lazy<NuGetVersion>(() => FindBestMatchingRuntimeVersion(
                    new VersionRange(new NuGetVersion(BuildClient.CompilerNetCoreTargetFramework.Version), true, null, true),
                    installedRuntimeVersions,
                    false));

                Lazy<NuGetVersion> anyGreaterThan2LTSPrerelease = new Lazy<NuGetVersion>(() => FindBestMatchingRuntimeVersion(
                    new VersionRange(new NuGetVersion(BuildClient.CompilerNetCoreTargetFramework.Version), true, null, true),
                    installedRuntimeVersions,
                    true));

                bestVersion = anyGreaterThan2LTS.Value ?? anyGreaterThan2LTSPrerelease.Value;
            }

            logger?.LogVerbose("Best version: {0}.", bestVersion);

            if (bestVersion == null)
            {
                logger?.LogError($"Could not find a suitable version of the .NET Core runtime. The requested version is {netcoreappVersion}." +
                    $" Please install the runtime, then restart Visual Studio.");

                return null;
            }

            return bestVersion;
        }

        /// <summary>
        /// Scans every version and keeps the highest one IsBetterRuntime accepts, so input order
        /// does not matter; a null list gives null.
        /// </summary>
        private static NuGetVersion FindBestMatchingRuntimeVersion
            (VersionRange range, IEnumerable<NuGetVersion> versions, bool includePrerelease)
        {
            NuGetVersion result = null;

            if (versions != null)
            {
                foreach (var version in versions)
                {
                    if (IsBetterRuntime(range, result, version, includePrerelease))
                    {
                        result = version;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Rejects a candidate that equals the current best, is null, is a disallowed prerelease,
        /// or lies outside the range. The first valid candidate always wins, and after that only a
        /// strictly higher one does.
        /// </summary>
        private static bool IsBetterRuntime(VersionRange range, NuGetVersion current, NuGetVersion considering, bool includePrerelease)
        {
            if (current == considering)
            {
                return false;
            }

            if (considering == null)
            {
                return false;
            }

            if (!includePrerelease && considering.IsPrerelease)
            {
                return false;
            }

            if (!range.Satisfies(considering))
            {
                return false;
            }

            if (current == null)
            {
                return true;
            }

            return current < considering;
        }

        /// <summary>
        /// Returns at once after an earlier success. Otherwise it runs "dotnet --list-runtimes"
        /// with COREHOST_TRACE set to 0 and records every Microsoft.NETCore.App line.
        /// </summary>
        protected bool ReadInstalledRuntimeVersions()
        {
            if (installedRuntimeVersionsResult == true)
            {
                return true;
            }

            this.buildClient.Logger.LogVerbose("Getting list of installed .NET Core runtimes.");

            string toolOutput;
            const string runtimeNameRegex = @"(?<name>[^ ]*)";
            const string runtimeVersionRegex = @"(?<version>[^ ]*)";
            const string runtimeDirectoryRegex = @"(?<directory>[^\]]*)";

            try
            {
                if (!ToolInvocationHelper.InvokeTool(
                    this.buildClient.Logger,
                    NetCoreConstants.DotNetCliExecutable,
                    NetCoreConstants.DotNetCliListRuntimes,
                    null,
                    out int exitCode,
                    out toolOutput,
                    ("COREHOST_TRACE", "0")))
                {
                    // Exit code 1 is treated as this dotnet.exe not knowing the --list-runtimes
                    // argument.
                    if (exitCode == 1)
                    {
                        this.buildClient.Logger.LogError(
                            $"The version of dotnet.exe installed on your computer does not support the {NetCoreConstants.DotNetCliListRuntimes} argument. " +
                            $"Please install .NET Core SDK {NetCoreConstants.MinimumSupportedSdkVersion} or later.",
                            NetCoreConstants.DotNetCliListRuntimes);

                        return false;
                    }

                    this.buildClient.Logger.LogError(
                        "Invocation of \"{0} {1}\" failed with exit code {2}. Tool output:\n{3}",
                        NetCoreConstants.DotNetCliExecutable,
                        NetCoreConstants.DotNetCliListRuntimes,
                        exitCode,
                        toolOutput);

                    return false;
                }
            }
            catch (Win32Exception exception) when (exception.ErrorCode == unchecked((int) 0x80004005))
            {
                this.buildClient.Logger.LogError(
                    ".NET Core SDK is not installed on your computer or the current value of PATH environment values does not contain .NET Core SDK directory. " +
                    "Please install .NET Core SDK 2.1.300 or later.");

                return false;
            }

            if (string.IsNullOrWhiteSpace(toolOutput))
            {
                this.buildClient.Logger.LogError(
                    "\"{0} {1}\" did not return any output.",
                    NetCoreConstants.DotNetCliExecutable,
                    NetCoreConstants.DotNetCliListRuntimes);
                return false;
            }

            // The output of the tool is like:
            // Microsoft.AspNetCore.All 2.0.6 [C:\Program Files\dotnet\shared\Microsoft.AspNetCore.All]
           
            var regex = new Regex(runtimeNameRegex + " " + runtimeVersionRegex + @" \[" + runtimeDirectoryRegex + @"\]");
            var order = 0;

            // Splitting on '\n' and then trimming also removes a trailing '\r' from Windows line
            // endings, and blank lines are skipped.
            foreach (string rawLine in toolOutput.Split('\n'))
            {
                string line = rawLine.Trim();

                if (line.Length == 0)
                {
                    continue;
                }

                var match = regex.Match(line);

                // Any nonblank line that does not match aborts the whole read. Entries already
                // added stay in the map, but the success flag stays unset.
                if (!match.Success)
                {
                    this.buildClient.Logger.LogError(
                        $"Cannot parse the output of 'dotnet {NetCoreConstants.DotNetCliListRuntimes}': " +
                        "invalid line: {0}",
                        rawLine);
                    return false;
                }

                var runtimeName = match.Groups["name"].Value;
                var runtimeVersionString = match.Groups["version"].Value;
                var directory = match.Groups["directory"].Value;

                this.buildClient.Logger.LogVerbose("Detected {0} runtime version {1} under \"{2}\".", runtimeName, runtimeVersionString, directory);

                // Other runtimes, such as ASP.NET Core, are logged only.
                if (runtimeName == NetCoreConstants.NetCoreBuildRuntimeName)
                {
                    // Parse throws on a malformed version string instead of returning false.
                    var runtimeVersion = NuGetVersion.Parse(runtimeVersionString);

                    // An empty Release means a stable version, so this keeps the last stable
                    // version listed.
                    if (runtimeVersion.Release == "")
                    {
                        highestRuntimeVersion = runtimeVersion;                        
                    }

                    lock (installedRuntimeVersions)
                    {
                        // The stored directory is the listed folder plus the version, for example
                        // ...\shared\Microsoft.NETCore.App\3.1.22. Order increments only here.
                        installedRuntimeVersions[runtimeVersion] =
                            new NetCoreRuntimeInfo(runtimeVersion, Path.Combine(directory, runtimeVersion.ToString()), order++);
                    }

                }
            }

            installedRuntimeVersionsResult = true;
            return true;
        }
    }
}
