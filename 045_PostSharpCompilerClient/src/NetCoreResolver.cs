/*
 * Finds the .NET Core SDK version and directory, and chooses a runtime version, runtime directory
 * and roll-forward kind for running PostSharp. Values preset on the build client take precedence;
 * otherwise the resolver runs dotnet with --version, --list-sdks or --list-runtimes and parses the
 * output. The SDK and runtime lists are parsed once into a static SharedState and reused by later
 * calls and instances. GetRuntimeVersion either honours a ToolsRuntimeVersion override or derives
 * a runtime from the SDK's dotnet.runtimeconfig.json, using the SDK version passed to it. Public
 * methods report failure by logging and returning false.
 */
using Newtonsoft.Json.Linq;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// Tool invocation, the cache and file access are virtual, so a subclass can replace them
    /// without starting processes or touching the disk.
    /// </summary>
    internal class NetCoreResolver
    {
        /// <summary>
        /// RunCliCommand reads this exit code as dotnet not recognising the option it was passed.
        /// </summary>
        private const int E_UNKNOWN_OPTION = 1;
        /// <summary>
        /// HRESULT E_FAIL, matched against Win32Exception.ErrorCode when the dotnet process cannot
        /// be started.
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005);

        /// <summary>
        /// A single static instance is shared by all resolvers in the process, so after a
        /// successful parse each list is not queried from the CLI again.
        /// </summary>
        private static readonly SharedState sharedState = new SharedState();

        /// <summary>
        /// Holds the parsed CLI lists, keyed by version. Each Result flag stays null until its list
        /// has been fully parsed. A failed parse leaves the flag null, so the next call runs the
        /// command again; entries added before the failure remain, and identical entries are
        /// skipped on the retry.
        /// </summary>
        protected class SharedState
        {
            public bool? InstalledRuntimeVersionsResult { get; set; }

            public bool? InstalledSdkVersionsResult { get; set; }

            public Dictionary<NuGetVersion, NetCoreVersionInfo> InstalledRuntimeVersions { get; } = new Dictionary<NuGetVersion, NetCoreVersionInfo>();

            public Dictionary<NuGetVersion, NetCoreVersionInfo> InstalledSdkVersions { get; } = new Dictionary<NuGetVersion, NetCoreVersionInfo>();
        }

        /// <summary>
        /// Represents one line of CLI output: the version, the full directory with the version
        /// folder appended, and Order. Order is the line's position among the accepted lines of its
        /// list and is used to pick the last listed match.
        /// </summary>
        protected struct NetCoreVersionInfo
        {
            public readonly NuGetVersion Version;
            public readonly string Directory;
            public readonly int Order;

            public NetCoreVersionInfo(NuGetVersion version, string directory, int order)
            {
                Version = version;
                Directory = directory;
                Order = order;
            }
        }

        private readonly IBuildClient buildClient;

        public NetCoreResolver(IBuildClient buildClient)
        {
            this.buildClient = buildClient;
        }

        /// <summary>
        /// Uses the build client's NetCoreSdkVersion first. If that is empty or does not parse, the
        /// method runs dotnet --version and parses its output. It returns false, with the out value
        /// null, when the command fails or neither text parses.
        /// </summary>
        public bool GetNetCoreSdkVersion(out NuGetVersion netCoreSdkVersion, CancellationToken cancellationToken)
        {
            netCoreSdkVersion = null;

            if (!string.IsNullOrEmpty(this.buildClient.NetCoreSdkVersion))
            {
                NuGetVersion.TryParse(this.buildClient.NetCoreSdkVersion, out netCoreSdkVersion);
            }

            if (netCoreSdkVersion == null)
            {
                if (!this.RunCliCommand(NetCoreConstants.DotNetCliGetVersion, out string commandOutput, cancellationToken))
                {
                    return false;
                }

                // The whole output of --version is parsed as the version; if it does not parse,
                // the check below returns false.
                NuGetVersion.TryParse(commandOutput, out netCoreSdkVersion);
            }

            if (netCoreSdkVersion == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A directory preset on the build client is returned as is, without checking that it
        /// exists. Otherwise the version is looked up, by NuGetVersion equality, among the SDKs
        /// reported by --list-sdks, and the directory found there must exist on disk.
        /// </summary>
        public bool GetNetCoreSdkDirectory(NuGetVersion netCoreSdkVersion, out string netCoreSdkDirectory, CancellationToken cancellationToken)
        {
            netCoreSdkDirectory = null;

            if (!string.IsNullOrEmpty(this.buildClient.NetCoreSdkDirectory))
            {
                netCoreSdkDirectory = this.buildClient.NetCoreSdkDirectory;
                return true;
            }

            if (!this.ReadInstalledSdkVersions(cancellationToken))
            {
                return false;
            }

            if (!this.GetSharedState().InstalledSdkVersions.TryGetValue(netCoreSdkVersion, out var info))
            {
                this.buildClient.Logger.LogError(
                    $"Could not detect .NET Core SDK directory for version {netCoreSdkVersion}.");
                return false;
            }

            netCoreSdkDirectory = info.Directory;

            if (!this.DirectoryExists(netCoreSdkDirectory))
            {
                this.buildClient.Logger.LogWarning(
                    $"Detected .NET Core SDK directory for version {netCoreSdkVersion} does not exist: \"{netCoreSdkDirectory}\"");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the runtime list first, because both the override path and the SDK-based path
        /// select from it. The chosen version must also be in that list so its directory can be
        /// returned; runtimeDirectory stays null on every failure.
        /// </summary>
        public bool GetRuntimeVersion(NuGetVersion netCoreSdkVersion, out NuGetVersion runtimeVersion, out string runtimeDirectory, out NetCoreRollForwardKind? rollforwardBehavior, CancellationToken cancellationToken)
        {
            runtimeVersion = null;
            runtimeDirectory = null;
            rollforwardBehavior = null;

            this.buildClient.Logger.LogVerbose("Detecting a suitable .NET Core runtime version to execute PostSharp.");

            if (!this.ReadInstalledRuntimeVersions(cancellationToken))
            {
                return false;
            }

            // Override path: every successful branch here sets the roll-forward kind to Disable.
            if (!string.IsNullOrEmpty(this.buildClient.ToolsRuntimeVersion))
            {
                this.buildClient.Logger.LogMessage("User override: {0}.", this.buildClient.ToolsRuntimeVersion);

                if (!NuGetVersion.TryParse(this.buildClient.ToolsRuntimeVersion, out NuGetVersion userOverriddenVersion))
                {
                    this.buildClient.Logger.LogError(
                        "Invalid value \"{0}\" of the ToolsRuntimeVersion property: Unable to parse.", this.buildClient.ToolsRuntimeVersion);
                    return false;
                }

                // The number of dots in the raw text decides how loose the override is. "3" has 0
                // dots and matches any 3.x; "3.1" has 1 dot and matches 3.1.x; "3.1.2" has 2 dots
                // and must be installed exactly.
                int components = this.buildClient.ToolsRuntimeVersion.Count(c => c == '.');
                if (components < 2 && string.IsNullOrEmpty(userOverriddenVersion.Release))
                {
                    // Among stable installed runtimes at or above the minimum, takes the one with
                    // the highest Order, which is the matching line that --list-runtimes listed
                    // last.
                    var version = this.GetSharedState().InstalledRuntimeVersions.Values
                        .Where(v => !v.Version.IsPrerelease)
                        .Where(v => v.Version.Major == userOverriddenVersion.Major &&
                                        (components == 0 || v.Version.Minor == userOverriddenVersion.Minor))
                        .Where(v => v.Version >= NetCoreConstants.MinimumSupportedRuntimeVersion)
                        .OrderByDescending(v => v.Order)
                        .FirstOrDefault()
                        .Version;

                    // FirstOrDefault on an empty sequence yields a default NetCoreVersionInfo
                    // whose Version is null, and that null is how a missing match shows up here.
                    if (version == null)
                    {
                        this.buildClient.Logger.LogError(
                            $"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: " +
                            $"No matching version equals or above {NetCoreConstants.MinimumSupportedRuntimeVersion} is installed. Please install a compatible runtime and restart Visual Studio.");
                        return false;
                    }

                    runtimeVersion = version;
                    rollforwardBehavior = NetCoreRollForwardKind.Disable;

                    this.buildClient.Logger.LogVerbose("Selecting the highest available minor version: {0}.",
                        runtimeVersion);
                }
                else if (!string.IsNullOrEmpty(userOverriddenVersion.Release))
                {
                    // Any override with a prerelease label, whatever its dot count, must be
                    // installed exactly; the minimum-version check is not applied to it.
                    if (!this.GetSharedState().InstalledRuntimeVersions.ContainsKey(userOverriddenVersion))
                    {
                        this.buildClient.Logger.LogError(
                            $"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: No matching runtime version is installed. Please install the specified runtime version and restart Visual Studio.");
                        return false;
                    }

                    this.buildClient.Logger.LogVerbose("Selecting the exact preview version: {0}.", userOverriddenVersion);
                    runtimeVersion = userOverriddenVersion;
                    rollforwardBehavior = NetCoreRollForwardKind.Disable;
                }
                else if (userOverriddenVersion >= NetCoreConstants.MinimumSupportedRuntimeVersion)
                {
                    // A full stable version at or above the minimum must appear in the installed
                    // list; for example, "2.1.6" is accepted only if --list-runtimes reported it.
                    if (!this.GetSharedState().InstalledRuntimeVersions.ContainsKey(userOverriddenVersion))
                    {
                        this.buildClient.Logger.LogError(
                            $"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: The specified runtime version is not installed. Please install the runtime, then restart Visual Studio.");
                        return false;
                    }

                    this.buildClient.Logger.LogVerbose("Selecting the exact version: {0}.", userOverriddenVersion);
                    runtimeVersion = userOverriddenVersion;
                    rollforwardBehavior = NetCoreRollForwardKind.Disable;
                }
                else
                {
                    // Reached by a full stable version below the minimum, for example "2.1.5".
                    this.buildClient.Logger.LogError(
                        $"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: " +
                        $"PostSharp supports only version {NetCoreConstants.MinimumSupportedRuntimeVersion} or above.");
                    return false;
                }
            }
            else
            {
                // Examine the runtime configuration of the SDK.
                var sdkRuntimeVersion = this.GetSdkRuntimeVersion(netCoreSdkVersion, cancellationToken);

                // The runtime named in the SDK's runtimeconfig.json is the baseline. A null value
                // means one of these was not found: the SDK directory, the file, or a
                // Microsoft.NETCore.App entry with a version that parses.
                if (sdkRuntimeVersion != null)
                {
                    // For a stable SDK, any stable runtime with the same major and minor and a
                    // patch at least the baseline's is accepted, with Minor roll-forward. For
                    // example, with a baseline of 3.1.0 and both 3.1.2 and 3.1.8 installed,
                    // whichever of the two is listed last is picked.
                    if (!netCoreSdkVersion.IsPrerelease)
                    {
                        this.buildClient.Logger.LogDiagnosticMessage($"Searching for latest runtime patch compatible with SDK {netCoreSdkVersion}. Minimum runtime version is {sdkRuntimeVersion}.");

                        var maxRuntimeVersion = this.GetSharedState().InstalledRuntimeVersions.Values
                            .OrderByDescending(v => v.Order)
                            .Select(v => v.Version)
                            .Where(v => !v.IsPrerelease)
                            .Where(
                                v => v.Major == sdkRuntimeVersion.Major
                                     && v.Minor == sdkRuntimeVersion.Minor
                                     && v.Patch >= sdkRuntimeVersion.Patch)
                            .FirstOrDefault();

                        if (maxRuntimeVersion != null)
                        {
                            runtimeVersion = maxRuntimeVersion;
                            this.buildClient.Logger.LogDiagnosticMessage("Detected SDK runtime version's latest patch: {0}.", runtimeVersion);
                            rollforwardBehavior = NetCoreRollForwardKind.Minor;
                        }
                        else
                        {
                            this.buildClient.Logger.LogError($"Could not find any runtime compatible with SDK {netCoreSdkVersion}.");
                            return false;
                        }
                    }
                    else
                    {
                        this.buildClient.Logger.LogDiagnosticMessage($"Searching for preview runtime version compatible with SDK {netCoreSdkVersion}. Required version is {sdkRuntimeVersion}.");

                        // A preview SDK needs its exact runtime version installed, with no
                        // roll-forward.
                        if (this.GetSharedState().InstalledRuntimeVersions.ContainsKey(sdkRuntimeVersion))
                        {
                            runtimeVersion = sdkRuntimeVersion;
                            this.buildClient.Logger.LogDiagnosticMessage("Detected preview SDK exact runtime version: {0}.", runtimeVersion);
                            rollforwardBehavior = NetCoreRollForwardKind.Disable;
                        }
                        else
                        {
                            this.buildClient.Logger.LogError($"Could not find exact preview runtime compatible with SDK {netCoreSdkVersion}.");
                            return false;
                        }
                    }
                }
                else if (!netCoreSdkVersion.IsPrerelease)
                {
                    // Without a usable runtimeconfig.json, a stable SDK is matched by its own
                    // version: same major, and minor at least the SDK's. For example, SDK 2.1.500
                    // accepts 2.1.x or 2.2.x but not 3.0.x.
                    var maxRuntimeVersion = this.GetSharedState().InstalledRuntimeVersions.Values
                        .OrderByDescending(v => v.Order)
                        .Select(v => v.Version)
                        .Where(v => !v.IsPrerelease)
                        .Where(v => v.Major == netCoreSdkVersion.Major && v.Minor >= netCoreSdkVersion.Minor)
                        .FirstOrDefault();

                    if (maxRuntimeVersion != null)
                    {
                        runtimeVersion = maxRuntimeVersion;
                        this.buildClient.Logger.LogDiagnosticMessage("Detected SDK runtime version's latest patch: {0}.", runtimeVersion);
                        rollforwardBehavior = NetCoreRollForwardKind.Minor;
                    }
                    else
                    {
                        this.buildClient.Logger.LogError($"Could not find any runtime compatible with SDK {netCoreSdkVersion}.");
                        return false;
                    }
                }
                else
                {
                    // A preview SDK without a usable runtimeconfig.json cannot be matched, so the
                    // method fails.
                    this.buildClient.Logger.LogError($"Could detect preview runtime compatible with SDK {netCoreSdkVersion}.");
                    return false;
                }
            }

            if (runtimeVersion == null)
            {
                this.buildClient.Logger.LogError(
                    $"Could not detect runtime for sdk {netCoreSdkVersion}.");
                return false;
            }

            // The directory comes from the same cached runtime list that the version was chosen
            // from.
            if (!this.GetSharedState().InstalledRuntimeVersions.TryGetValue(runtimeVersion, out var info))
            {
                this.buildClient.Logger.LogError(
                    $"Could not detect directory for selected runtime version {runtimeVersion}.");
                return false;
            }

            this.buildClient.Logger.LogDiagnosticMessage($"Using runtime version {runtimeVersion} in directory {info.Directory}. Rollforward behavior: {rollforwardBehavior}");

            runtimeDirectory = info.Directory;
            return true;
        }

        /// <summary>
        /// Reads runtimeOptions.framework.name and .version from dotnet.runtimeconfig.json in the
        /// SDK directory. It returns the version only when the name is Microsoft.NETCore.App and
        /// the version parses. Any missing step gives null, which sends GetRuntimeVersion to its
        /// fallback. Resolving the directory may run dotnet --list-sdks.
        /// </summary>
        private NuGetVersion GetSdkRuntimeVersion(NuGetVersion netCoreSdkVersion, CancellationToken cancellationToken)
        {
            if (!this.GetNetCoreSdkDirectory(netCoreSdkVersion, out var netCoreSdkDirectory, cancellationToken))
            {
                this.buildClient.Logger.LogDiagnosticMessage("Failed to determine SDK directory.");
                return null;
            }

            var runtimeConfigPath = Path.Combine(netCoreSdkDirectory, NetCoreConstants.DotNetSdkRuntimeConfig);

            if (!this.FileExists(runtimeConfigPath))
            {
                this.buildClient.Logger.LogDiagnosticMessage("SDK runtimeconfig.json does not exist: " + runtimeConfigPath);
                return null;
            }

            // JToken.Parse throws on malformed JSON, and nothing in this method catches the
            // exception.
            var runtimeConfig = JToken.Parse(this.FileReadAllText(runtimeConfigPath));

            // Null-conditional access makes a missing key at any level give null instead of
            // throwing.
            var frameworkName = runtimeConfig?["runtimeOptions"]?["framework"]?["name"]?.Value<string>();
            var frameworkVersion = runtimeConfig?["runtimeOptions"]?["framework"]?["version"]?.Value<string>();

            this.buildClient.Logger.LogDiagnosticMessage("SDK runtime framework string: {0}.", frameworkName);
            this.buildClient.Logger.LogDiagnosticMessage("SDK runtime version string: {0}.", frameworkVersion);

            if (frameworkName == NetCoreConstants.NetCoreBuildRuntimeName && frameworkVersion != null &&
                NuGetVersion.TryParse(frameworkVersion, out var sdkRuntimeVersion))
            {
                return sdkRuntimeVersion;
            }

            return null;
        }

        /// <summary>
        /// Runs dotnet with the single option and returns success, exit code and output. It is
        /// virtual, so a subclass can supply these values without starting a process.
        /// </summary>
        protected virtual bool InvokeTool(string command, out int exitCode, out string commandOutput, CancellationToken cancellationToken)
        {
            return ToolInvocationHelper.InvokeTool(
                this.buildClient.Logger,
            "dotnet.exe",
                command,
                null,
                out exitCode,
                out commandOutput,
                ("COREHOST_TRACE", "0"));
        }

        /// <summary>
        /// Virtual, so a subclass can use its own cache instead of the static one.
        /// </summary>
        protected virtual SharedState GetSharedState()
        {
            return sharedState;
        }

        /// <summary>
        /// These wrappers let a subclass replace the file system checks used by the directory
        /// lookup and by reading runtimeconfig.json.
        /// </summary>
        public virtual bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public virtual bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public virtual string FileReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Runs the CLI and turns each failure into a logged error and false. A failed invocation
        /// gets an unsupported-option message for exit code 1 and the tool output for other codes.
        /// A Win32Exception with E_FAIL means dotnet could not be started. Blank output is also an
        /// error. Other exceptions propagate to the caller.
        /// </summary>
        private bool RunCliCommand(string command, out string commandOutput, CancellationToken cancellationToken)
        {
            commandOutput = null;

            try
            {
                if (!this.InvokeTool(command, out var exitCode, out commandOutput, cancellationToken))
                {
                    if (exitCode == E_UNKNOWN_OPTION)
                    {
                        this.buildClient.Logger.LogError(
                            $"The version of {NetCoreConstants.DotNetCliExecutable} installed on your computer does not support the {{0}} argument. Please install .NET Core SDK {NetCoreConstants.MinimumSupportedSdkVersion} or later.", NetCoreConstants.DotNetCliListRuntimes);
                        return false;
                    }
                    else
                    {
                        this.buildClient.Logger.LogError(
                            "Invocation of \"{0} {1}\" failed with exit code {2}. Tool output:\n{3}", NetCoreConstants.DotNetCliExecutable, command, exitCode, commandOutput);
                        return false;
                    }
                }
            }
            catch (Win32Exception ex) when (ex.ErrorCode == E_FAIL)
            {
                this.buildClient.Logger.LogError(
                    $".NET Core SDK is not installed on your computer or the current value of PATH environment values does not contain .NET Core SDK directory. Please install .NET Core SDK {NetCoreConstants.MinimumSupportedSdkVersion} or later.");
                return false;
            }

            // Whitespace-only output counts as no output, because every caller parses the text.
            if ( string.IsNullOrWhiteSpace(commandOutput) )
            {
                this.buildClient.Logger.LogError(
                    $"\"{NetCoreConstants.DotNetCliExecutable} {command}\" did not return any output.");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses dotnet --list-sdks into InstalledSdkVersions once per process; later calls return
        /// true from the cache without running the command.
        /// </summary>
        private bool ReadInstalledSdkVersions(CancellationToken cancellationToken)
        {
            if (this.GetSharedState().InstalledSdkVersionsResult.GetValueOrDefault())
            {
                this.buildClient.Logger.LogVerbose("List of installed .NET Core SDKs is already loaded.");
                return true;
            }

            this.buildClient.Logger.LogVerbose("Getting list of installed .NET Core runtimes.");

            if (!this.RunCliCommand(NetCoreConstants.DotNetCliListSdks, out var commandOutput, cancellationToken))
            {
                return false;
            }

            // Expects lines such as "3.1.100 [dir]": a version without spaces, one space, then the
            // directory in brackets. The pattern is not anchored, and the trailing \s* absorbs a
            // '\r' left over from splitting on '\n'.
            Regex pattern = new Regex(@"\s*(?<version>[^ ]*) \[(?<directory>[^\]]*)\]\s*");

            int order = 0;
            // Order counts only the lines added to the dictionary, so it increases in output
            // order.
            foreach (var sdk in commandOutput.Split(new[] { '\n' }))
            {
                if (!string.IsNullOrWhiteSpace(sdk))
                {
                    var match = pattern.Match(sdk);
                    if (!match.Success)
                    {
                        this.buildClient.Logger.LogError($"Cannot parse the output of 'dotnet {NetCoreConstants.DotNetCliListSdks}': invalid line: {{0}}", sdk);
                        return false;
                    }

                    var version = match.Groups["version"].Value;
                    var directory = match.Groups["directory"].Value;

                    this.buildClient.Logger.LogDiagnosticMessage("Detected sdk version {0} under \"{1}\".", version, directory);

                    // NuGetVersion.Parse throws if the regex captured text that is not a valid
                    // version, and this method does not catch it.
                    var semVersion = NuGetVersion.Parse(version);
                    // The bracketed directory is the parent folder, so the version is appended;
                    // for example, "dir" and 3.1.100 give dir/3.1.100 with the platform's
                    // separator.
                    var netCorePath = Path.Combine(directory, semVersion.ToString());

                    // Seeing the same version again is accepted if its directory matches ignoring
                    // case, and is an error otherwise; the first entry and its Order are kept.
                    if (this.GetSharedState().InstalledSdkVersions.TryGetValue(semVersion, out var compatibleVersion))
                    {
                        if (!StringComparer.InvariantCultureIgnoreCase.Equals(netCorePath, compatibleVersion.Directory))
                        {
                            this.buildClient.Logger.LogError(
                                $"Duplicate directories for SDK version {semVersion}: {netCorePath} and {compatibleVersion.Directory} ");
                            return false;
                        }
                    }
                    else
                    {
                        this.GetSharedState().InstalledSdkVersions.Add(semVersion, new NetCoreVersionInfo(semVersion, netCorePath, order++));
                    }
                }
            }

            // Set only after every line has parsed, so a failure partway through leaves the cache
            // open for another attempt.
            this.GetSharedState().InstalledSdkVersionsResult = true;

            return true;
        }

        /// <summary>
        /// Follows the same scheme as ReadInstalledSdkVersions, but for dotnet --list-runtimes, and
        /// keeps only Microsoft.NETCore.App entries.
        /// </summary>
        private bool ReadInstalledRuntimeVersions(CancellationToken cancellationToken)
        {
            if (this.GetSharedState().InstalledRuntimeVersionsResult.GetValueOrDefault())
            {
                this.buildClient.Logger.LogVerbose("List of installed .NET Core runtimes is already loaded.");
                return true;
            }

            this.buildClient.Logger.LogVerbose("Getting list of installed .NET Core runtimes.");

            if (!this.RunCliCommand(NetCoreConstants.DotNetCliListRuntimes, out var commandOutput, cancellationToken))
            {
                return false;
            }

            // Lines look like "Microsoft.NETCore.App 3.1.2 [dir]", with the runtime name before
            // the version.
            Regex pattern = new Regex(@"\s*(?<name>[^ ]*) (?<version>[^ ]*) \[(?<directory>[^\]]*)\]\s*");

            int order = 0;
            foreach (var runtime in commandOutput.Split(new[] { '\n' }))
            {
                if (!string.IsNullOrWhiteSpace(runtime))
                {
                    var match = pattern.Match(runtime);
                    if (!match.Success)
                    {
                        this.buildClient.Logger.LogError($"Cannot parse the output of 'dotnet {NetCoreConstants.DotNetCliListRuntimes}': invalid line: {{0}}", runtime);
                        return false;
                    }

                    var name = match.Groups["name"].Value;
                    var version = match.Groups["version"].Value;
                    var directory = match.Groups["directory"].Value;

                    this.buildClient.Logger.LogDiagnosticMessage("Detected {0} runtime version {1} under \"{2}\".", name, version, directory);

                    // Runtimes with any other name are logged but skipped, and they do not consume
                    // an Order value.
                    if (name != NetCoreConstants.NetCoreBuildRuntimeName)
                    {
                        continue;
                    }

                    var semVersion = NuGetVersion.Parse(version);
                    var netCorePath = Path.Combine(directory, semVersion.ToString());

                    // Uses the same duplicate rule as for SDKs: a repeated version must have the
                    // same directory, ignoring case.
                    if (this.GetSharedState().InstalledRuntimeVersions.TryGetValue(semVersion, out var compatibleVersion))
                    {
                        if (!StringComparer.InvariantCultureIgnoreCase.Equals(netCorePath, compatibleVersion.Directory))
                        {
                            this.buildClient.Logger.LogError(
                                $"Duplicate directories for runtime version {semVersion}: {netCorePath} and {compatibleVersion.Directory} ");
                            return false;
                        }
                    }
                    else
                    {
                        this.GetSharedState().InstalledRuntimeVersions.Add(semVersion, new NetCoreVersionInfo(semVersion, netCorePath, order++));
                    }
                }
            }

            this.GetSharedState().InstalledRuntimeVersionsResult = true;

            return true;
        }
    }
}
