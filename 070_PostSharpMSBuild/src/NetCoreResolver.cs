/*
 * Finds which dotnet executable to run, checks the project's platform target, SDK version and
 * target framework against supported ranges, and picks the SDK directory plus a runtime version,
 * directory and roll-forward kind. EnsureDotNetCliCommand has to succeed first, because it stores
 * the command that GetDotNetCliCommand returns to every CLI invocation; until then that getter
 * throws. The SDK and runtime lists come from 'dotnet --list-sdks' and 'dotnet --list-runtimes',
 * parsed once into a static SharedState that every instance in the process reuses. Values set on
 * the build client (SDK version, SDK directory, tools runtime version) take priority over what the
 * CLI reports. Most failures are logged through the build client's logger and reported as false or
 * null rather than thrown.
 */
using JetBrains.Annotations;
using Newtonsoft.Json.Linq;
using NuGet.Frameworks;
using NuGet.Versioning;
using PostSharp.Compiler.Client;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace PostSharp.MSBuild;

/// <summary>
/// Locates and validates the .NET CLI in the local environment.
/// </summary>
[PublicAPI]
internal class NetCoreResolver
{
    /// <summary>
    /// Supplies the project's processor architecture, the optional SDK and runtime overrides, and
    /// the logger that receives every diagnostic below.
    /// </summary>
    private readonly IBuildClient buildClient;
    /// <summary>
    /// Set by EnsureDotNetCliCommand. It stays null until then, or after no usable executable was
    /// found, and GetDotNetCliCommand throws while it is null.
    /// </summary>
    private string? finalDotNetCoreCli;

    public NetCoreResolver(IBuildClient buildClient)
    {
        this.buildClient = buildClient;
    }

    /// <summary>
    /// The resolution logic reads the process, OS, environment variables and file system through
    /// this and the following virtual members, so a derived class can answer each of those queries
    /// differently.
    /// </summary>
    public virtual Architecture GetProcessArchitecture()
    {
        return RuntimeInformation.ProcessArchitecture;
    }

    public virtual bool IsOSPlatform(OSPlatform platform)
    {
        return RuntimeInformation.IsOSPlatform(platform);
    }

    public virtual bool Is64BitOperatingSystem()
    {
        return Environment.Is64BitOperatingSystem;
    }

    public virtual string? GetEnvironmentVariable(string variable)
    {
        return Environment.GetEnvironmentVariable(variable);
    }

    public virtual string GetFolderPath(Environment.SpecialFolder folder)
    {
        return Environment.GetFolderPath(folder);
    }

    /// <summary>
    /// Checks the platform target against the current OS. Empty or AnyCPU passes, x86 passes only
    /// on Windows, x64 passes only on a 64-bit OS, and any other value (for example arm64) is
    /// logged as an error and fails. All comparisons ignore case.
    /// </summary>
    public bool EnsureProcessorArchitectureCompatible()
    {
        if (!string.IsNullOrEmpty(this.buildClient.ProcessorArchitecture)
            && !this.buildClient.ProcessorArchitecture.Equals("anycpu", StringComparison.OrdinalIgnoreCase))
        {
            if (this.buildClient.ProcessorArchitecture.Equals("x86", StringComparison.OrdinalIgnoreCase))
            {
                // x86 targets are handled only on Windows, where GetDotNetCliCommandInternal can
                // switch to a 32-bit dotnet; on other systems the check fails here.
                if (this.IsOSPlatform(OSPlatform.Windows))
                {
                    // No constraint.
                    return true;
                }

                this.buildClient.Logger.LogError("This version of PostSharp does not support building projects with \"x86\" platform target on Linux/macOS.");
                return false;
            }

            if (this.buildClient.ProcessorArchitecture.Equals("x64", StringComparison.OrdinalIgnoreCase))
            {
                if (this.Is64BitOperatingSystem())
                {
                    return true;
                }

                this.buildClient.Logger.LogError("This version of PostSharp does not support building projects with \"x64\" platform target on 32-bit operating systems.");
                return false;
            }
            else
            {
                // Reached for any explicit target other than AnyCPU, x86 or x64.
                this.buildClient.Logger.LogError($"This version of PostSharp does not support building projects with \"{this.buildClient.ProcessorArchitecture}\" platform target.");
                return false;
            }
        }

        // No platform target, or AnyCPU, imposes no constraint.
        return true;
    }

    /// <summary>
    /// Must run before any method that invokes the CLI, because InvokeTool and the error messages
    /// in RunCliCommand read the command stored here through GetDotNetCliCommand. Returns false
    /// only when the internal lookup returned null, that is, when a dotnet of the other bitness was
    /// needed but its file was missing.
    /// </summary>
    public bool EnsureDotNetCliCommand()
    {
        // Properties are useful only on x64 and x86, which are handled only on Windows.
        return ( this.finalDotNetCoreCli = this.GetDotNetCliCommandInternal() ) != null;
    }

    /// <summary>
    /// On Windows, when the MSBuild process bitness differs from an explicit platform target,
    /// builds the full path of the other-bitness dotnet under the matching Program Files folder.
    /// Every other case returns the bare executable name from NetCoreConstants. Example: an x86
    /// process with an x64 target combines PROGRAMW6432, "dotnet" and the executable name; if that
    /// file is absent, an error is logged and null is returned.
    /// </summary>
    internal string? GetDotNetCliCommandInternal()
    {
        if (this.IsOSPlatform( OSPlatform.Windows ))
        {
            var processArchitecture = this.GetProcessArchitecture();

            switch (processArchitecture)
            {
                case Architecture.X86:
                    // Only an explicit x64 target leaves the default. An empty target, AnyCPU or
                    // x86 keeps the executable of the process's own bitness.
                    if (!string.IsNullOrEmpty( this.buildClient.ProcessorArchitecture )
                        && this.buildClient.ProcessorArchitecture.Equals( "x64", StringComparison.OrdinalIgnoreCase ))
                    {
                        // On Windows, PROGRAMW6432 holds the 64-bit Program Files folder even
                        // inside a 32-bit process, which is why it is used instead of a
                        // special-folder lookup.
                        var dotnetPath = Path.Combine(
                            this.GetEnvironmentVariable( "PROGRAMW6432" )!,
                            "dotnet",
                            NetCoreConstants.DotNetCliExecutable );

                        if (this.FileExists( dotnetPath ))
                        {
                            this.buildClient.Logger.LogMessage(
                                "Detected x64 platform target when running under x86 MSBuild, PostSharp will use x64 .NETCore located in " + dotnetPath +
                                ".");

                            return dotnetPath;
                        }
                        else
                        {
                            this.buildClient.Logger.LogError(
                                GetNonExistentRuntimePlatformMessage(
                                    Architecture.X86,
                                    Architecture.X64,
                                    dotnetPath ) );

                            // We've found a situation where we cannot silently upgrade to a newer platform.
                            return null;
                        }
                    }
                    else
                    {
                        // We use x86 .NETCore, which is the default.
                        return NetCoreConstants.DotNetCliExecutable;
                    }

                case Architecture.X64:
                    // Mirrors the x86 case: only an explicit x86 target leads to the 32-bit dotnet
                    // under the ProgramFilesX86 folder.
                    if (!string.IsNullOrEmpty( this.buildClient.ProcessorArchitecture )
                        && this.buildClient.ProcessorArchitecture.Equals( "x86", StringComparison.OrdinalIgnoreCase ))
                    {
                        // A process running as x64 implies a 64-bit OS, so the branch that throws
                        // below is not expected to be reached.
                        if (this.Is64BitOperatingSystem())
                        {
                            var dotnetPath = Path.Combine(
                                this.GetFolderPath( Environment.SpecialFolder.ProgramFilesX86 ),
                                "dotnet",
                                NetCoreConstants.DotNetCliExecutable );

                            if (this.FileExists( dotnetPath ))
                            {
                                this.buildClient.Logger.LogMessage(
                                    "Detected x86 platform target when running under x64 MSBuild, PostSharp will use x86 .NETCore located in " +
                                    dotnetPath + ".");

                                return dotnetPath;
                            }
                            else
                            {
                                this.buildClient.Logger.LogError(
                                    GetNonExistentRuntimePlatformMessage(
                                        Architecture.X64,
                                        Architecture.X86,
                                        dotnetPath ) );

                                // We've found a situation where we cannot silently upgrade to a newer platform.
                                return null;
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException();
                        }
                    }
                    else
                    {
                        // We use x64 .NETCore, which is the default.
                        return NetCoreConstants.DotNetCliExecutable;
                    }

                default:
                    // ARM and other process architectures on Windows use the default executable.
                    return NetCoreConstants.DotNetCliExecutable;
            }
        }

        // This shouldn't really happen because we use PATH on non-Windows platform.
        return NetCoreConstants.DotNetCliExecutable;
    }

    /// <summary>
    /// Both cross-architecture branches call this with the process architecture first and the
    /// target architecture second. The text names the required architecture and the missing file
    /// path.
    /// </summary>
    private static string GetNonExistentRuntimePlatformMessage(
        Architecture currentArchitecture,
        Architecture requiredArchitecture,
        string dotnetCliPath )
        => $"The build targets {requiredArchitecture} platform, but PostSharp couldn't locate {requiredArchitecture} installation of .NET Core SDK and will execute on {currentArchitecture}. " +
           $"The file \"{dotnetCliPath}\" does not exist. The build may subsequently fail.";

    /// <summary>
    /// Gets the command name that should be executed to start .NET Core (either "dotnet" or the path to <c>dotnet.exe</c>).
    /// </summary>
    public virtual string GetDotNetCliCommand()
        => this.finalDotNetCoreCli ?? throw new InvalidOperationException();

    /// <summary>
    /// A parseable NetCoreSdkVersion from the build client wins. Otherwise 'dotnet --version' is
    /// run and its output is parsed. An unparseable build-client value is not an error by itself;
    /// it simply falls through to the CLI. Returns false, with the out value null, when the CLI
    /// call fails or neither source parses.
    /// </summary>
    public bool GetNetCoreSdkVersion(out NuGetVersion? netCoreSdkVersion, CancellationToken cancellationToken)
    {
        netCoreSdkVersion = null;

        if (!string.IsNullOrEmpty(this.buildClient.NetCoreSdkVersion))
        {
            NuGetVersion.TryParse(this.buildClient.NetCoreSdkVersion, out netCoreSdkVersion);
        }

        if (netCoreSdkVersion == null)
        {
            // Requires a prior successful EnsureDotNetCliCommand, since RunCliCommand resolves the
            // command through GetDotNetCliCommand.
            if (!this.RunCliCommand("--version", out var commandOutput, cancellationToken))
            {
                return false;
            }

            NuGetVersion.TryParse(commandOutput, out netCoreSdkVersion);
        }

        if (netCoreSdkVersion == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Tests run in order. A version below the minimum is the only failing case. Otherwise a
    /// prerelease warns, or else a major.minor above the maximum warns, and the method returns
    /// true. Because prerelease is tested first, a prerelease above the maximum gets only the
    /// prerelease warning. Example with a maximum of 6.0: 6.0.400 passes silently, while 6.1.100
    /// and 7.0.100 warn.
    /// </summary>
    public bool EnsureSdkCompatible(NuGetVersion netCoreSdkVersion)
    {
        string GetVersionRangeMessage()
            => $"Supported SDK versions are {NetCoreConstants.MinimumSupportedSdkVersion} to {NetCoreConstants.MaximumSupportedSdkMinorVersion} (any revision).";

        if (netCoreSdkVersion < NetCoreConstants.MinimumSupportedSdkVersion)
        {
            this.buildClient.Logger.LogError($"Detected .NET Core SDK {netCoreSdkVersion.ToNormalizedString()}. This SDK version is not supported by this version of PostSharp. {GetVersionRangeMessage()}");
            return false;
        }
        else if (netCoreSdkVersion.IsPrerelease)
        {
            this.buildClient.Logger.LogWarning($"Detected .NET Core SDK {netCoreSdkVersion.ToNormalizedString()}. This SDK is a pre-release version and is not supported by PostSharp. Using it may result in a build failure. {GetVersionRangeMessage()}");
        }
        else if (netCoreSdkVersion.Major > NetCoreConstants.MaximumSupportedSdkMinorVersion.Major
                 || ( netCoreSdkVersion.Major == NetCoreConstants.MaximumSupportedSdkMinorVersion.Major
                      && netCoreSdkVersion.Minor > NetCoreConstants.MaximumSupportedSdkMinorVersion.Minor ))
        {
            // Only major and minor are compared against the maximum, so any patch or feature band
            // of the maximum minor version passes without a warning.
            this.buildClient.Logger.LogWarning($"Detected .NET Core SDK {netCoreSdkVersion.ToNormalizedString()}. This SDK version was not tested on this version of PostSharp. Using it may result in a build failure. {GetVersionRangeMessage()}");
        }

        return true;
    }

    /// <summary>
    /// Warns once for each supported-maximum entry that has the same framework identifier and a
    /// lower version than the target. Frameworks with no entry never warn, and the result is always
    /// true.
    /// </summary>
    public bool EnsureTargetFrameworkCompatible(NuGetFramework targetFramework)
    {
        foreach (var supportedMaximumFramework in NetCoreConstants.MaximumSupportedFrameworks)
        {
            if (supportedMaximumFramework.Framework == targetFramework.Framework
                && targetFramework.Version > supportedMaximumFramework.Version)
            {
                this.buildClient.Logger.LogWarning(
                    $"Target framework {targetFramework.GetShortFolderName()} is not supported by this version of PostSharp. The build may fail. The latest supported version of this framework is {supportedMaximumFramework.GetShortFolderName()}.");
            }
        }

        return true;
    }

    /// <summary>
    /// A non-empty NetCoreSdkDirectory from the build client is returned as is, without checking
    /// that it exists. Otherwise the SDK list is loaded (once per process) and the exact version is
    /// looked up. The stored directory is the SDK root listed by the CLI combined with the version
    /// text.
    /// </summary>
    public bool GetNetCoreSdkDirectory(NuGetVersion netCoreSdkVersion, out string? netCoreSdkDirectory, CancellationToken cancellationToken)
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

        // The lookup is exact on the NuGetVersion key, so the version must equal an entry parsed
        // from 'dotnet --list-sdks'.
        if (!this.GetSharedState().InstalledSdkVersions.TryGetValue(netCoreSdkVersion, out var sdkInfo))
        {
            this.buildClient.Logger.LogError($"Could not detect .NET Core SDK directory for version {netCoreSdkVersion}.");
            return false;
        }
        else
        {
            netCoreSdkDirectory = sdkInfo.Directory;

            // Entries were added only if their directory existed at load time; this re-check fails
            // with a warning, not an error, when it is gone now.
            if (!this.DirectoryExists(netCoreSdkDirectory))
            {
                this.buildClient.Logger.LogWarning($"Detected .NET Core SDK directory for version {netCoreSdkVersion} does not exist: \"{netCoreSdkDirectory}\"");
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Either resolves the build client's ToolsRuntimeVersion override against the installed
    /// runtimes, or derives the runtime from the SDK: from its dotnet.runtimeconfig.json when that
    /// yields a version, otherwise from the SDK's own major.minor. Each successful path ends with a
    /// lookup in the installed-runtime table to get the directory. On failure the out values stay
    /// null or default.
    /// </summary>
    public bool GetRuntimeVersion(NuGetVersion netCoreSdkVersion, out NuGetVersion? runtimeVersion, out string? runtimeDirectory, out NetCoreRollForwardKind? rollforwardBehavior, CancellationToken cancellationToken)
    {
        runtimeVersion = null;
        runtimeDirectory = null;
        rollforwardBehavior = default;

        this.buildClient.Logger.LogVerbose("Detecting a suitable .NET Core runtime version to execute PostSharp.");

        // Loads the installed-runtime table once per process; every branch below reads it.
        if (!this.ReadInstalledRuntimeVersions(cancellationToken))
        {
            return false;
        }

        if (!string.IsNullOrEmpty(this.buildClient.ToolsRuntimeVersion))
        {
            this.buildClient.Logger.LogMessage("User runtime version override: {0}.", this.buildClient.ToolsRuntimeVersion!);

            // A user-overridden runtime version.

            if (!NuGetVersion.TryParse(this.buildClient.ToolsRuntimeVersion, out var userOverriddenVersion))
            {
                this.buildClient.Logger.LogError("Invalid value \"{0}\" of the ToolsRuntimeVersion property: Unable to parse.", this.buildClient.ToolsRuntimeVersion!);
                return false;
            }

            // Counting dots in the raw text tells how much was specified: '6' has 0, '6.0' has 1
            // and '6.0.5' has 2. NuGetVersion fills missing parts with zero, so the parsed value
            // alone cannot tell '6' from '6.0.0'.
            var components = this.buildClient.ToolsRuntimeVersion.Count(c => c == '.');

            // Short form without a release label. Candidates are stable installed runtimes with
            // the same major (and the same minor, when one dot was given) at or above the
            // supported minimum. Example: '6' matches both 6.0.5 and 6.0.7, and the one listed
            // last by the CLI wins, because the query orders by Order, not by version.
            if (components < 2
                && string.IsNullOrEmpty(userOverriddenVersion.Release))
            {
                // Only the major or the major.minor versions were specified, select the latest installed compatible version.
                var version = this.GetSharedState().InstalledRuntimeVersions.Values
                    .Where(v => !v.Version.IsPrerelease)
                    .Where(v => v.Version.Major == userOverriddenVersion.Major && ( components == 0 || v.Version.Minor == userOverriddenVersion.Minor ))
                    .Where(v => v.Version >= NetCoreConstants.MinimumSupportedRuntimeVersion)
                    .OrderByDescending(v => v.Order)
                    .FirstOrDefault()
                    .Version;

                if (version == null)
                {
                    this.buildClient.Logger.LogError($"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: " +
                                                     $"No matching version equals or above {NetCoreConstants.MinimumSupportedRuntimeVersion} is installed. Please install a compatible runtime and restart Visual Studio.");
                    return false;
                }

                runtimeVersion = version;
                // Every user-override branch uses Disable, whereas the SDK-derived stable paths
                // use Minor.
                rollforwardBehavior = NetCoreRollForwardKind.Disable;

                this.buildClient.Logger.LogVerbose($"Selecting the highest available minor version: {runtimeVersion}.");
            }
            else if (!string.IsNullOrEmpty(userOverriddenVersion.Release))
            {
                // Any release label, for example '7.0.0-preview.1', requires that exact version to
                // be installed; the minimum-version check is not applied on this path.
                if (!this.GetSharedState().InstalledRuntimeVersions.ContainsKey(userOverriddenVersion))
                {
                    this.buildClient.Logger.LogError($"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: No matching runtime version is installed. Please install the specified runtime version and restart Visual Studio.");
                    return false;
                }

                this.buildClient.Logger.LogVerbose($"Selecting the exact preview version: {userOverriddenVersion}.");
                runtimeVersion = userOverriddenVersion;
                rollforwardBehavior = NetCoreRollForwardKind.Disable;
            }
            else
            {
                // A fully specified stable version such as '6.0.5' must be at or above the minimum
                // and installed exactly.
                if (userOverriddenVersion < NetCoreConstants.MinimumSupportedRuntimeVersion)
                {
                    this.buildClient.Logger.LogError($"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: " +
                                                     $"PostSharp supports only version {NetCoreConstants.MinimumSupportedRuntimeVersion} or above.");
                    return false;
                }

                // Only the major, or the major.minor, or the exact versions were specified.
                if (!this.GetSharedState().InstalledRuntimeVersions.ContainsKey(userOverriddenVersion))
                {
                    this.buildClient.Logger.LogError($"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: The specified runtime version is not installed. Please install the runtime, then restart Visual Studio.");
                    return false;
                }

                this.buildClient.Logger.LogVerbose($"Selecting the exact version: {userOverriddenVersion}.");
                runtimeVersion = userOverriddenVersion;
                rollforwardBehavior = NetCoreRollForwardKind.Disable;
            }
        }
        else
        {
            // Reads the runtime the SDK itself targets. This may run 'dotnet --list-sdks' through
            // GetNetCoreSdkDirectory.
            var sdkRuntimeVersion = GetNetCoreSdkRuntimeVersion();

            // A stable SDK accepts the last-listed stable runtime with the same major.minor and a
            // patch at least the required one, with Minor roll-forward. Example: with 6.0.3
            // required and 6.0.1, 6.0.5 and 6.0.7 listed in that order, 6.0.7 is chosen. A
            // prerelease SDK instead needs that exact runtime installed and uses Disable.
            if (sdkRuntimeVersion != null)
            {
                // We found a runtime version as required by the SDK.

                if (!netCoreSdkVersion.IsPrerelease)
                {
                    // If the SDK is not a prelease version, look for any patch of the required runtime.
                    this.buildClient.Logger.LogDiagnosticMessage($"Searching for latest runtime patch compatible with SDK {netCoreSdkVersion}. Minimum runtime version is {sdkRuntimeVersion}.");

                    // Take the highest version patch not preview.
                    var closestCompatibleVersion = this.GetSharedState().InstalledRuntimeVersions.Values
                        .OrderByDescending(v => v.Order)
                        .Select(v => v.Version)
                        .Where(v => !v.IsPrerelease)
                        .Where(v => v.Major == sdkRuntimeVersion.Major &&
                                    v.Minor == sdkRuntimeVersion.Minor &&
                                    v.Patch >= sdkRuntimeVersion.Patch)
                        .FirstOrDefault();

                    // Null means no stable runtime of that major.minor with a patch at or above
                    // the required one is installed.
                    if (closestCompatibleVersion != null)
                    {
                        runtimeVersion = closestCompatibleVersion;

                        this.buildClient.Logger.LogDiagnosticMessage("Detected SDK runtime version's latest patch: {0}.", runtimeVersion);

                        rollforwardBehavior = NetCoreRollForwardKind.Minor;
                    }
                    else
                    {
                        // No runtime found. This is illegal, the SDK must be installed with a runtime.
                        this.buildClient.Logger.LogError($"Could not find any runtime compatible with SDK {netCoreSdkVersion}.");
                        return false;
                    }
                }
                else
                {
                    // The SDK is preview, selecting the exact runtime version.
                    this.buildClient.Logger.LogDiagnosticMessage($"Searching for preview runtime version compatible with SDK {netCoreSdkVersion}. Required version is {sdkRuntimeVersion}.");

                    // Exact key match: a preview SDK is never paired with a different patch or
                    // preview build.
                    if (this.GetSharedState().InstalledRuntimeVersions.ContainsKey(sdkRuntimeVersion))
                    {
                        runtimeVersion = sdkRuntimeVersion;

                        this.buildClient.Logger.LogDiagnosticMessage("Detected preview SDK exact runtime version: {0}.", runtimeVersion);

                        rollforwardBehavior = NetCoreRollForwardKind.Disable;
                    }
                    else
                    {
                        // No runtime found. This is illegal, the SDK must be installed with a runtime.
                        this.buildClient.Logger.LogError($"Could not find exact preview runtime compatible with SDK {netCoreSdkVersion}.");
                        return false;
                    }
                }
            }
            else
            {
                // The runtime version as required by the SDK was not detected (MacOS has been tested unable to compute the SDK runtime version).
                if (!netCoreSdkVersion.IsPrerelease)
                {
                    // Take the highest version patch not preview.
                    var closestCompatibleVersion = this.GetSharedState().InstalledRuntimeVersions.Values
                        .OrderByDescending(v => v.Order)
                        .Select(v => v.Version)
                        .Where(v => !v.IsPrerelease)
                        .Where(v => v.Major == netCoreSdkVersion.Major &&
                                    v.Minor >= netCoreSdkVersion.Minor)
                        .FirstOrDefault();

                    // With no runtimeconfig version, the query above compares runtimes with the
                    // SDK's own major.minor. For example, SDK 6.0.100 accepts any stable 6.y
                    // runtime with y at least 0, preferring the last listed.
                    if (closestCompatibleVersion != null)
                    {
                        runtimeVersion = closestCompatibleVersion;
                        this.buildClient.Logger.LogDiagnosticMessage("Detected SDK runtime version's latest patch: {0}.", runtimeVersion);
                        rollforwardBehavior = NetCoreRollForwardKind.Minor;
                    }
                    else
                    {
                        // No runtime found. This is illegal, the SDK must be installed with a runtime.
                        this.buildClient.Logger.LogError($"Could not find any runtime compatible with SDK {netCoreSdkVersion}.");
                        return false;
                    }
                }
                else
                {
                    // A prerelease SDK has no fallback when its runtime version could not be read.
                    this.buildClient.Logger.LogError($"Could detect preview runtime compatible with SDK {netCoreSdkVersion}.");
                    return false;
                }
            }
        }

        if (runtimeVersion == null)
        {
            this.buildClient.Logger.LogError($"Could not detect runtime for sdk {netCoreSdkVersion}.");
            return false;
        }

        // Gets the directory recorded when the runtime list was loaded: the listed root combined
        // with the version text.
        if (!this.GetSharedState().InstalledRuntimeVersions.TryGetValue(runtimeVersion, out var runtimeInfo))
        {
            this.buildClient.Logger.LogError($"Could not detect directory for selected runtime version {runtimeVersion}.");
            return false;
        }

        this.buildClient.Logger.LogDiagnosticMessage($"Using runtime version {runtimeVersion} in directory {runtimeInfo.Directory}. Rollforward behavior: {rollforwardBehavior}");

        runtimeDirectory = runtimeInfo.Directory;
        return true;

        // Returns the Microsoft.NETCore.App version named under runtimeOptions.framework in the
        // SDK's dotnet.runtimeconfig.json. Returns null when the SDK directory is unknown, the
        // file is absent, the framework name differs or the version does not parse. The
        // null-conditional chain makes missing JSON properties yield null instead of throwing.
        NuGetVersion? GetNetCoreSdkRuntimeVersion()
        {
            if (this.GetNetCoreSdkDirectory(netCoreSdkVersion, out var netCoreSdkDirectory, cancellationToken))
            {
                // The directory is non-null here because GetNetCoreSdkDirectory returned true, and
                // both of its true paths assign a value.
                var runtimeconfigJsonPath = Path.Combine(netCoreSdkDirectory!, "dotnet.runtimeconfig.json");

                if (this.FileExists(runtimeconfigJsonPath))
                {
                    var runtimeConfigFileContents = JToken.Parse(this.FileReadAllText(runtimeconfigJsonPath));

                    var frameworkName = runtimeConfigFileContents?["runtimeOptions"]?["framework"]?["name"]?.Value<string>();
                    var frameworkVersion = runtimeConfigFileContents?["runtimeOptions"]?["framework"]?["version"]?.Value<string>();

                    this.buildClient.Logger.LogDiagnosticMessage("SDK runtime framework string: {0}.", frameworkName);
                    this.buildClient.Logger.LogDiagnosticMessage("SDK runtime version string: {0}.", frameworkVersion);

                    if (frameworkName == "Microsoft.NETCore.App"
                        && frameworkVersion != null
                        && NuGetVersion.TryParse(frameworkVersion, out var version))
                    {
                        return version;
                    }
                }
                else
                {
                    this.buildClient.Logger.LogDiagnosticMessage($"SDK runtimeconfig.json does not exist: {runtimeconfigJsonPath}");
                }
            }
            else
            {
                this.buildClient.Logger.LogDiagnosticMessage("Failed to determine SDK directory.");
            }

            return null;
        }
    }

    /// <summary>
    /// Runs the resolved dotnet command with the given arguments, passing the COREHOST_TRACE/0 pair
    /// to the helper. It throws InvalidOperationException, through GetDotNetCliCommand, if
    /// EnsureDotNetCliCommand has not succeeded.
    /// </summary>
    protected virtual bool InvokeTool(string command, out int exitCode, out string? commandOutput, CancellationToken cancellationToken)
        => ToolInvocationHelper.InvokeTool(
            this.buildClient.Logger,
            this.GetDotNetCliCommand(),
            command,
            null,
            out exitCode,
            out commandOutput,
            ("COREHOST_TRACE", "0"));

    /// <summary>
    /// Returns the process-wide static cache; because this is virtual, a derived class can supply
    /// its own instance.
    /// </summary>
    protected virtual SharedState GetSharedState()
        => sharedState;

    public virtual bool DirectoryExists(string path) => Directory.Exists( path );

    public virtual bool FileExists(string path) => File.Exists( path );

    public virtual string FileReadAllText(string path) => File.ReadAllText( path );

    /// <summary>
    /// Executes a command with the DotNetCore CLI and returns the output.
    /// </summary>
    private bool RunCliCommand(string command, out string? commandOutput, CancellationToken cancellationToken)
    {
        // Turns each failure into a logged error and false. Exit code 1 gets an
        // unsupported-argument message, any other failing exit code gets the command, code and
        // output, and one specific Win32Exception code gets an SDK-not-installed message. Other
        // Win32Exception codes are not caught here.
        commandOutput = null;

        try
        {
            if (!this.InvokeTool(command, out var exitCode, out commandOutput, cancellationToken))
            {
                if (exitCode == 1)
                {
                    this.buildClient.Logger.LogError($"The version of dotnet.exe installed on your computer does not support the {{0}} argument. Please install .NET Core SDK {NetCoreConstants.MinimumSupportedSdkVersion} or later.", "--list-runtimes");
                    return false;
                }

                // dotnet.exe failed
                this.buildClient.Logger.LogError("Invocation of \"{0} {1}\" failed with exit code {2}. Tool output:\n{3}",
                                                 this.GetDotNetCliCommand(), command, exitCode, commandOutput);

                return false;
            }
        }
        catch (Win32Exception e) when (e.ErrorCode == -2147467259)
        {
            // dotnet.exe is missing
            this.buildClient.Logger.LogError($".NET Core SDK is not installed on your computer or the current value of PATH environment values does not contain .NET Core SDK directory. Please install .NET Core SDK {NetCoreConstants.MinimumSupportedSdkVersion} or later.");
            return false;
        }

        // Callers dereference commandOutput with ! after a true result, which this check backs by
        // rejecting null, empty and whitespace-only output.
        if (string.IsNullOrWhiteSpace(commandOutput))
        {
            this.buildClient.Logger.LogError("\"{0} {1}\" did not return any output.", this.GetDotNetCliCommand(), command);
            return false;
        }

        return true;
    }

    private bool ReadInstalledSdkVersions(CancellationToken cancellationToken)
    {
        // Runs 'dotnet --list-sdks' at most once per process while it succeeds. The flag is set
        // only after a full parse, so a failed CLI call leaves it unset and the next call retries.
        if (this.GetSharedState().InstalledSdkVersionsResult == true)
        {
            this.buildClient.Logger.LogVerbose("List of installed .NET Core SDKs is already loaded.");
            return true;
        }

        this.buildClient.Logger.LogVerbose("Getting list of installed .NET Core SDKs.");

        if (!this.RunCliCommand("--list-sdks", out var commandOutput, cancellationToken))
        {
            return false;
        }

        // Matches lines such as '6.0.100 [/usr/share/dotnet/sdk]': the version is the text before
        // the space and the directory is the bracketed text. The pattern is unanchored and ends in
        // \s*, so a trailing carriage return left by Split('\n') on Windows output does not
        // prevent a match.
        var lineRegex = new Regex(@"\s*(?<version>[^ ]*) \[(?<directory>[^\]]*)\]\s*");

        // Counts only the entries actually added, in CLI output order; runtime selection sorts by
        // it descending to prefer the entry listed last.
        var order = 0;

        foreach (var runtimeDescriptionText in commandOutput!.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(runtimeDescriptionText))
            {
                continue;
            }

            var match = lineRegex.Match(runtimeDescriptionText);

            if (!match.Success)
            {
                this.buildClient.Logger.LogWarning(
                    "Cannot parse the output of 'dotnet --list-sdks': invalid line: {0}", runtimeDescriptionText);
                continue;
            }

            var version = match.Groups["version"].Value;
            var directory = match.Groups["directory"].Value;

            this.buildClient.Logger.LogDiagnosticMessage($"Detected sdk version {version} under \"{directory}\".");

            // Unlike TryParse, Parse throws on text it cannot read, so an unreadable version on a
            // line that matched the pattern ends the load with an exception instead of a skipped
            // line.
            var nugetVersion = NuGetVersion.Parse(version);

            // Example: directory '/usr/share/dotnet/sdk' and version 6.0.100 give
            // '/usr/share/dotnet/sdk/6.0.100' on Linux.
            var runtimeDirectory = Path.Combine(directory, nugetVersion.ToString());

            // Lines whose combined directory is missing are skipped, and a repeated version keeps
            // its first entry; in both cases order does not advance.
            if (this.DirectoryExists(runtimeDirectory)
                && !this.GetSharedState().InstalledSdkVersions.TryGetValue(nugetVersion, out var versionInfo))
            {
                this.GetSharedState().InstalledSdkVersions.Add(
                    nugetVersion,
                    new NetCoreVersionInfo(nugetVersion, runtimeDirectory, order++));
            }
        }

        this.GetSharedState().InstalledSdkVersionsResult = true;

        return true;
    }

    private bool ReadInstalledRuntimeVersions(CancellationToken cancellationToken)
    {
        // Same once-per-process caching as the SDK list, with its own flag.
        if (this.GetSharedState().InstalledRuntimeVersionsResult == true)
        {
            this.buildClient.Logger.LogVerbose("List of installed .NET Core runtimes is already loaded.");
            return true;
        }

        this.buildClient.Logger.LogVerbose("Getting list of installed .NET Core runtimes.");

        if (!this.RunCliCommand("--list-runtimes", out var commandOutput, cancellationToken))
        {
            return false;
        }

        // Adds a leading name field: 'Microsoft.NETCore.App 6.0.5
        // [/usr/share/dotnet/shared/Microsoft.NETCore.App]' yields the name, version 6.0.5 and the
        // bracketed root.
        var lineRegex = new Regex(@"\s*(?<name>[^ ]*) (?<version>[^ ]*) \[(?<directory>[^\]]*)\]\s*");

        var order = 0;

        foreach (var runtimeDescriptionText in commandOutput!.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(runtimeDescriptionText))
            {
                continue;
            }

            var match = lineRegex.Match(runtimeDescriptionText);

            if (!match.Success)
            {
                this.buildClient.Logger.LogWarning(
                    "Cannot parse the output of 'dotnet --list-runtimes': invalid line: {0}", runtimeDescriptionText);
                continue;
            }

            var runtimeName = match.Groups["name"].Value;
            var version = match.Groups["version"].Value;
            var directory = match.Groups["directory"].Value;

            this.buildClient.Logger.LogDiagnosticMessage($"Detected {runtimeName} runtime version {version} under \"{directory}\".");

            // Other runtimes are logged but not stored, so only this runtime can be chosen in
            // GetRuntimeVersion, and Order counts only these entries.
            if (runtimeName == "Microsoft.NETCore.App")
            {
                var nugetVersion = NuGetVersion.Parse(version);
                var runtimeDirectory = Path.Combine(directory, nugetVersion.ToString());

                if (this.DirectoryExists(runtimeDirectory)
                    && !this.GetSharedState().InstalledRuntimeVersions.TryGetValue(nugetVersion, out var versionInfo))
                {
                    this.GetSharedState().InstalledRuntimeVersions.Add(
                        nugetVersion,
                        new NetCoreVersionInfo(nugetVersion, runtimeDirectory, order++));
                }
            }
        }

        this.GetSharedState().InstalledRuntimeVersionsResult = true;

        return true;
    }

    /// <summary>
    /// Static, so one cache serves every resolver instance in the process; entries are added and
    /// flags are set, but nothing here clears them.
    /// </summary>
    private static readonly SharedState sharedState = new SharedState();

    /// <summary>
    /// Holds the parsed CLI lists and whether each was loaded. Null and false both mean not loaded
    /// yet, since only true is ever assigned.
    /// </summary>
    protected class SharedState
    {
        public bool? InstalledRuntimeVersionsResult { get; set; }

        public bool? InstalledSdkVersionsResult { get; set; }

        /// <summary>
        /// Keyed by NuGetVersion, so each version appears at most once; the loaders skip repeats
        /// before calling Add.
        /// </summary>
        public Dictionary<NuGetVersion, NetCoreVersionInfo> InstalledRuntimeVersions { get; } = new();

        public Dictionary<NuGetVersion, NetCoreVersionInfo> InstalledSdkVersions { get; } = new();
    }

    /// <summary>
    /// Version, directory and listing position of one installed SDK or runtime. Because it is a
    /// struct, its default value has a null Version, which the override query uses to detect that
    /// nothing matched.
    /// </summary>
    protected struct NetCoreVersionInfo
    {
        public readonly NuGetVersion Version;
        public readonly string Directory;
        /// <summary>
        /// Position among the stored entries of the same list; a larger value means the entry was
        /// listed later.
        /// </summary>
        public readonly int Order;

        public NetCoreVersionInfo(NuGetVersion version, string directory, int order)
        {
            this.Version = version;
            this.Directory = directory;
            this.Order = order;
        }
    }

}
