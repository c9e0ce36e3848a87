/*
 * Works out which dotnet CLI, SDK and shared runtime versions should host the build tools for a
 * project, using values supplied by an IBuildClient and, when those are missing, the output of the
 * dotnet CLI and files in the SDK directory. EnsureRuntimePlatformCompatible has to run first: it
 * stores the CLI path and runtime identifiers in instance fields, and GetDotNetCliCommand,
 * GetRuntimeIdentifier and EnsureTargetNetCoreSdkInstalled read those fields. The SDK version then
 * drives the choice of SDK directory, framework names and runtime versions. Installed SDK and
 * runtime lists are parsed from `--list-sdks` and `--list-runtimes` and cached in a static
 * SharedState, so each list is read at most once per process after it succeeds. Most checks log an
 * error and return false rather than throw.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using NuGet.Frameworks;
using NuGet.Versioning;
using PostSharp.Compiler.Client;

namespace PostSharp.MSBuild.NetCore {
    /// <summary>
    /// Most public methods report failure by logging through buildClient.Logger and returning
    /// false. Environment, file-system and process access go through virtual members so that a
    /// derived class can replace them.
    /// </summary>
    internal class NetCoreResolver
    {
        /// <summary>
        /// Process-wide cache of installed SDKs and runtimes. The Result flags are set to true only
        /// after a list has been parsed, so a failed CLI call is retried the next time it is
        /// needed.
        /// </summary>
        protected class SharedState
        {
            /// <summary>
            /// Keyed by framework name and parsed version, for example ("Microsoft.NETCore.App",
            /// 6.0.5). Only entries whose version directory exists on disk are stored.
            /// </summary>
            public Dictionary<(string Name, NuGetVersion Version), NetCoreResolver.CliRuntimeFrameworkInfo> InstalledRuntimeFrameworks { get; } = new Dictionary<(string Name, NuGetVersion Version), NetCoreResolver.CliRuntimeFrameworkInfo>();

            /// <summary>
            /// Keyed by SDK version. The value holds the full version-specific SDK directory, not
            /// the base directory that the CLI prints.
            /// </summary>
            public Dictionary<NuGetVersion, NetCoreResolver.CliSdkVersionInfo> InstalledSdkVersions { get; } = new Dictionary<NuGetVersion, NetCoreResolver.CliSdkVersionInfo>();

            /// <summary>
            /// Null until the runtime list has been read successfully, then true. It is never set
            /// to false.
            /// </summary>
            public bool? InstalledRuntimeVersionsResult { get; set; }

            public bool? InstalledSdkVersionsResult { get; set; }

            public SharedState()
            {
            }
        }

        /// <summary>
        /// One SDK line accepted from `dotnet --list-sdks`.
        /// </summary>
        protected struct CliSdkVersionInfo
        {
            public readonly NuGetVersion Version;

            public readonly string Directory;

            /// <summary>
            /// Zero-based position among the accepted lines, in the order the CLI printed them.
            /// Lines that are skipped do not use up a number.
            /// </summary>
            public readonly int Order;

            public CliSdkVersionInfo(NuGetVersion version, string directory, int order)
            {
                Version = version;
                Directory = directory;
                Order = order;
            }
        }

        /// <summary>
        /// One runtime line accepted from `dotnet --list-runtimes`. Selection code calls
        /// FirstOrDefault().Version on sequences of this struct, so an empty result gives a default
        /// value whose Version is null, and that null is what the callers test for.
        /// </summary>
        public struct CliRuntimeFrameworkInfo
        {
            public readonly string Name;

            public readonly NuGetVersion Version;

            public readonly string Directory;

            /// <summary>
            /// Position among accepted lines across all frameworks. OrderByDescending on this value
            /// makes the last-listed matching runtime win.
            /// </summary>
            public readonly int Order;

            public CliRuntimeFrameworkInfo(string name, NuGetVersion version, string directory, int order)
            {
                Name = name;
                Version = version;
                Directory = directory;
                Order = order;
            }
        }

        /// <summary>
        /// Static, so every resolver in the process shares one cache unless GetSharedState is
        /// overridden.
        /// </summary>
        private static readonly NetCoreResolver.SharedState sharedState = new NetCoreResolver.SharedState();

        private readonly IBuildClient buildClient;
        /// <summary>
        /// These four fields are filled only by EnsureRuntimePlatformCompatible and stay null until
        /// it has run.
        /// </summary>
        private string targetDotNetRoot;
        private string targetDotNetCoreCli;
        private string targetRuntimeIdentifier;
        private string sdkRuntimeIdentifier;
        public NetCoreResolver(IBuildClient buildClient)
        {
            this.buildClient = buildClient;
        }

        /// <summary>
        /// Overridable wrappers over RuntimeInformation and Environment, so a derived class can
        /// simulate another OS or process architecture.
        /// </summary>
        public virtual Architecture GetProcessArchitecture()
        {
            return RuntimeInformation.ProcessArchitecture;
        }

        public virtual bool IsOSPlatform(OSPlatform platform)
        {
            return RuntimeInformation.IsOSPlatform(platform);
        }

        public virtual string GetOSDescription()
        {
            return RuntimeInformation.OSDescription;
        }

        public virtual bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        public virtual string GetEnvironmentVariable(string variable)
        {
            return Environment.GetEnvironmentVariable(variable);
        }

        /// <summary>
        /// Checks the project's platform target against the host OS. An empty value or "anycpu"
        /// always passes. "x86" passes only on Windows, and "x64" passes only on a 64-bit OS. Any
        /// other value, such as "arm64", logs an error and fails.
        /// </summary>
        public bool EnsureProcessorArchitectureCompatible()
        {
            if (string.IsNullOrEmpty(buildClient.ProcessorArchitecture) || buildClient.ProcessorArchitecture.Equals("anycpu", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (buildClient.ProcessorArchitecture.Equals("x86", StringComparison.OrdinalIgnoreCase))
            {
                if (IsOSPlatform(OSPlatform.Windows))
                {
                    return true;
                }

                buildClient.Logger.LogError("This version of PostSharp does not support building projects with \"x86\" platform target on Linux/macOS.");
                return false;
            }

            if (buildClient.ProcessorArchitecture.Equals("x64", StringComparison.OrdinalIgnoreCase))
            {
                if (Is64BitOperatingSystem())
                {
                    return true;
                }

                buildClient.Logger.LogError("This version of PostSharp does not support building projects with \"x64\" platform target on 32-bit operating systems.");
                return false;
            }

            buildClient.Logger.LogError("This version of PostSharp does not support building projects with \"" + buildClient.ProcessorArchitecture + "\" platform target.");
            return false;
        }

        /// <summary>
        /// Must succeed before any method that reads the CLI path or runtime identifiers. On
        /// failure every field is set to null, so GetDotNetCliCommand and GetRuntimeIdentifier will
        /// then throw.
        /// </summary>
        public bool EnsureRuntimePlatformCompatible()
        {
            return InitializeRuntimePlatform(out targetDotNetRoot, out targetDotNetCoreCli, out targetRuntimeIdentifier, out sdkRuntimeIdentifier);
        }

        /// <summary>
        /// Determines the SDK's runtime identifier (RID) and architecture, then picks the CLI to
        /// run. The SDK's own CLI is used unless, on Windows, the project targets the other one of
        /// x86/x64, in which case the matching install under Program Files is used. All out values
        /// are null whenever false is returned.
        /// </summary>
        internal bool InitializeRuntimePlatform(out string dotnetRoot, out string dotnetCliCommand, out string runtimeIdentifier, out string sdkRuntimeIdentifier)
        {
            // Uses the configured dotnet root when there is one. Otherwise it returns the bare
            // executable name.
            string GetDefaultDotnetCliPath()
            {
                if (!string.IsNullOrEmpty(buildClient.NetCoreRoot))
                {
                    return Path.Combine(buildClient.NetCoreRoot, NetCoreConstants.DotNetCliExecutable);
                }

                return NetCoreConstants.DotNetCliExecutable;
            }

            Architecture? architecture;
            string actualSdkRuntimeIdentifier = default(string);

            architecture = default(Architecture?);
            // An RID given by the build takes priority. The two fallbacks below, and their
            // diagnostic logs, run only when it is empty.
            actualSdkRuntimeIdentifier = buildClient.NetCoreSdkRuntimeIdentifier;
            if (string.IsNullOrEmpty(actualSdkRuntimeIdentifier))
            {
                // The .version file comes first. The current process architecture is used only
                // when that file gives nothing.
                actualSdkRuntimeIdentifier = GetSdkRidFromVersionFile();
                buildClient.Logger.LogDiagnosticMessage("Determined .NET Core SDK RID from .version file: " + actualSdkRuntimeIdentifier);
                if (string.IsNullOrEmpty(actualSdkRuntimeIdentifier))
                {
                    actualSdkRuntimeIdentifier = GetSdkRidFromCurrentProcess();
                    buildClient.Logger.LogDiagnosticMessage("Determined .NET Core SDK RID from MSBuild process: " + actualSdkRuntimeIdentifier);
                }

                // Only reachable when the build gave no RID and both fallbacks returned null or
                // empty.
                if (string.IsNullOrEmpty(actualSdkRuntimeIdentifier))
                {
                    buildClient.Logger.LogError("Unable to detect current sdk default runtime identifier.");
                    dotnetRoot = null;
                    dotnetCliCommand = null;
                    runtimeIdentifier = null;
                    sdkRuntimeIdentifier = null;
                    return false;
                }
            }

            // For example, "win-x86" gives X86 and "osx-arm64" gives Arm64.
            architecture = GetArchitectureFromRid(actualSdkRuntimeIdentifier);
            buildClient.Logger.LogDiagnosticMessage($"Determined .NET Core SDK architecture: {architecture}");
            // Only x86 and x64 SDKs are accepted, and on Linux or macOS only x64. For example,
            // "linux-arm64" and "linux-x86" are both rejected here.
            if (!architecture.HasValue || !(architecture == Architecture.X86 || architecture == Architecture.X64) || (architecture != Architecture.X64 && (IsOSPlatform(OSPlatform.Linux) || IsOSPlatform(OSPlatform.OSX))))
            {
                buildClient.Logger.LogError("This version of PostSharp does not support " + actualSdkRuntimeIdentifier + " runtime.");
                dotnetRoot = null;
                dotnetCliCommand = null;
                runtimeIdentifier = null;
                sdkRuntimeIdentifier = null;
                return false;
            }

            // The Windows branches below can return a different CLI from the SDK's own. Other
            // operating systems always use the default CLI.
            if (IsOSPlatform(OSPlatform.Windows))
            {
                // AnyCPU needs no special CLI, so the SDK's RID serves as both the target and the
                // SDK identifier.
                if (string.IsNullOrEmpty(buildClient.ProcessorArchitecture) || StringComparer.OrdinalIgnoreCase.Equals(buildClient.ProcessorArchitecture, "anycpu"))
                {
                    buildClient.Logger.LogDiagnosticMessage("Target platform is AnyCPU, use default .NET CLI.");
                    dotnetRoot = buildClient.NetCoreRoot;
                    dotnetCliCommand = GetDefaultDotnetCliPath();
                    runtimeIdentifier = actualSdkRuntimeIdentifier;
                    sdkRuntimeIdentifier = actualSdkRuntimeIdentifier;
                    return true;
                }

                // When the SDK and the target share the same bitness, the default CLI is returned.
                // Otherwise a CLI of the other bitness is looked up.
                if (architecture == Architecture.X86)
                {
                    if (buildClient.ProcessorArchitecture.Equals("x86", StringComparison.OrdinalIgnoreCase))
                    {
                        buildClient.Logger.LogDiagnosticMessage("Target platform is x86, use default .NET CLI.");
                        dotnetRoot = buildClient.NetCoreRoot;
                        dotnetCliCommand = GetDefaultDotnetCliPath();
                        runtimeIdentifier = actualSdkRuntimeIdentifier;
                        sdkRuntimeIdentifier = actualSdkRuntimeIdentifier;
                        return true;
                    }

                    // An x86 SDK building for x64 needs the 64-bit dotnet under the directory
                    // named by PROGRAMW6432. The target RID becomes "win-x64" while
                    // sdkRuntimeIdentifier keeps the SDK's own RID, and that difference later
                    // triggers EnsureTargetNetCoreSdkInstalled's version check.
                    if (buildClient.ProcessorArchitecture.Equals("x64", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!Is64BitOperatingSystem())
                        {
                            buildClient.Logger.LogError("PostSharp cannot build X64 assemblies on non-X64 operating systems.");
                            dotnetRoot = null;
                            dotnetCliCommand = null;
                            runtimeIdentifier = null;
                            sdkRuntimeIdentifier = null;
                            return false;
                        }

                        // No null check is made on the environment variable before Path.Combine.
                        string x64DotnetRoot = Path.Combine(GetEnvironmentVariable("PROGRAMW6432"), "dotnet");
                        string x64DotnetCliCommand = Path.Combine(GetEnvironmentVariable("PROGRAMW6432"), "dotnet", NetCoreConstants.DotNetCliExecutable);
                        if (!FileExists(x64DotnetCliCommand))
                        {
                            buildClient.Logger.LogError("The build targets x64 platform. Could not find x64 .NET CLI on path \"" + x64DotnetCliCommand + "\".");
                            dotnetRoot = null;
                            dotnetCliCommand = null;
                            runtimeIdentifier = null;
                            sdkRuntimeIdentifier = null;
                            return false;
                        }

                        buildClient.Logger.LogDiagnosticMessage("Target platform is x64, use .NET CLI on: " + x64DotnetCliCommand);
                        dotnetRoot = x64DotnetRoot;
                        dotnetCliCommand = x64DotnetCliCommand;
                        runtimeIdentifier = "win-x64";
                        sdkRuntimeIdentifier = actualSdkRuntimeIdentifier;
                        return true;
                    }
                }
                else if (architecture == Architecture.X64)
                {
                    // Same bitness as the SDK, so the default CLI is used.
                    if (buildClient.ProcessorArchitecture.Equals("x64", StringComparison.OrdinalIgnoreCase))
                    {
                        buildClient.Logger.LogDiagnosticMessage("Target platform is x64, use default .NET CLI.");
                        dotnetRoot = buildClient.NetCoreRoot;
                        dotnetCliCommand = GetDefaultDotnetCliPath();
                        runtimeIdentifier = actualSdkRuntimeIdentifier;
                        sdkRuntimeIdentifier = actualSdkRuntimeIdentifier;
                        return true;
                    }

                    // The mirror case: an x64 SDK building for x86 on a 64-bit OS uses the 32-bit
                    // dotnet under PROGRAMFILES(X86) and reports "win-x86" as the target RID.
                    if (buildClient.ProcessorArchitecture.Equals("x86", StringComparison.OrdinalIgnoreCase) && Is64BitOperatingSystem())
                    {
                        string x86DotnetRoot = Path.Combine(GetEnvironmentVariable("PROGRAMFILES(X86)"), "dotnet");
                        string x86DotnetCliCommand = Path.Combine(GetEnvironmentVariable("PROGRAMFILES(X86)"), "dotnet", NetCoreConstants.DotNetCliExecutable);
                        if (!FileExists(x86DotnetCliCommand))
                        {
                            buildClient.Logger.LogError("The build targets x86 platform. Could not find x86 .NET CLI on path \"" + x86DotnetCliCommand + "\".");
                            dotnetRoot = null;
                            dotnetCliCommand = null;
                            runtimeIdentifier = null;
                            sdkRuntimeIdentifier = null;
                            return false;
                        }

                        buildClient.Logger.LogDiagnosticMessage("Target platform is x86, use .NET CLI on: " + x86DotnetCliCommand);
                        dotnetRoot = x86DotnetRoot;
                        dotnetCliCommand = x86DotnetCliCommand;
                        runtimeIdentifier = "win-x86";
                        sdkRuntimeIdentifier = actualSdkRuntimeIdentifier;
                        return true;
                    }
                }

                // Reached on Windows when the target is neither AnyCPU nor a handled x86/x64
                // pairing, for example an x86 target on a 32-bit-only check failure or a target of
                // "arm". Unlike the other failures, this one throws instead of returning false.
                throw new InvalidOperationException("Targeting unsupported platform " + buildClient.ProcessorArchitecture + ".");
            }

            // Covers every non-Windows OS that got past the architecture check above, macOS
            // included.
            buildClient.Logger.LogDiagnosticMessage("Running on Linux, use default .NET CLI.");
            dotnetRoot = buildClient.NetCoreRoot;
            dotnetCliCommand = GetDefaultDotnetCliPath();
            runtimeIdentifier = actualSdkRuntimeIdentifier;
            sdkRuntimeIdentifier = actualSdkRuntimeIdentifier;
            return true;
        }

        /// <summary>
        /// Uses case-insensitive substring tests, and the order matters: "arm64" is tested before
        /// "arm" so that "linux-arm64" is not reported as Arm. Returns null when no token matches.
        /// </summary>
        private static Architecture? GetArchitectureFromRid(string runtimeIdentifier)
        {
            if (runtimeIdentifier.IndexOf("x86", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return Architecture.X86;
            }

            if (runtimeIdentifier.IndexOf("x64", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return Architecture.X64;
            }

            if (runtimeIdentifier.IndexOf("arm64", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return Architecture.Arm64;
            }

            if (runtimeIdentifier.IndexOf("arm", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return Architecture.Arm;
            }

            return default(Architecture?);
        }

        /// <summary>
        /// Returns the third non-empty line of the SDK's .version file, or null if the SDK
        /// directory is unknown, the file is missing, or the file has fewer than three such lines.
        /// </summary>
        private string GetSdkRidFromVersionFile()
        {
            if (string.IsNullOrEmpty(buildClient.NetCoreSdkDirectory))
            {
                return null;
            }

            string versionFilePath = Path.Combine(buildClient.NetCoreSdkDirectory, ".version");
            if (!FileExists(versionFilePath))
            {
                return null;
            }

            // Splitting on every newline character and dropping empty entries means CRLF and LF
            // files both give the same list of lines.
            string[] lines = FileReadAllText(versionFilePath).Split(Environment.NewLine.ToCharArray()).Where((string l) => !string.IsNullOrEmpty(l)).ToArray();
            if (lines.Length < 3)
            {
                return null;
            }

            return lines[2];
        }

        /// <summary>
        /// Builds an RID from the OS and this process's architecture. For example, an X64 process
        /// on Windows gives "win-x64". Returns null on any other OS.
        /// </summary>
        private string GetSdkRidFromCurrentProcess()
        {
            Architecture processArchitecture = GetProcessArchitecture();
            if (IsOSPlatform(OSPlatform.Windows))
            {
                return "win-" + processArchitecture.ToString().ToLowerInvariant();
            }

            if (IsOSPlatform(OSPlatform.Linux))
            {
                return "linux-" + processArchitecture.ToString().ToLowerInvariant();
            }

            if (IsOSPlatform(OSPlatform.OSX))
            {
                return "osx-" + processArchitecture.ToString().ToLowerInvariant();
            }

            return null;
        }

        /// <summary>
        /// Unlike the two accessors below, this returns null instead of throwing before
        /// initialization. It can also be null after initialization when the build gives no dotnet
        /// root.
        /// </summary>
        public string GetDotNetRoot()
        {
            return targetDotNetRoot;
        }

        /// <summary>
        /// Throws until EnsureRuntimePlatformCompatible has set a CLI path.
        /// </summary>
        public virtual string GetDotNetCliCommand()
        {
            return targetDotNetCoreCli ?? throw new InvalidOperationException();
        }

        /// <summary>
        /// Prefers the entry named "Microsoft.NETCore.App" (case-insensitive). Otherwise it takes
        /// the first entry. It returns false only for an empty array, and in that case
        /// primaryRuntime is default.
        /// </summary>
        public bool GetPrimaryBuildRuntime(RuntimeFramework[] frameworks, out RuntimeFramework primaryRuntime)
        {
            if (frameworks.Where((RuntimeFramework x) => StringComparer.OrdinalIgnoreCase.Equals(x.Name, "Microsoft.NETCore.App")).ToArray().Length == 0)
            {
                if (frameworks.Length != 0)
                {
                    primaryRuntime = frameworks.FirstOrDefault();
                    return true;
                }

                primaryRuntime = default(RuntimeFramework);
                return false;
            }

            primaryRuntime = frameworks.First((RuntimeFramework x) => StringComparer.OrdinalIgnoreCase.Equals(x.Name, "Microsoft.NETCore.App"));
            return true;
        }

        /// <summary>
        /// For a Microsoft.NETCore.App runtime of 5.0 or later on Windows, with known framework
        /// references available, returns a Windows-specific framework such as
        /// net6.0-windows10.0.19041. Every other case, and every detection failure, ends in a plain
        /// .NETCoreApp framework that has the runtime's major.minor version.
        /// </summary>
        public NuGetFramework ResolveNativeFramework(RuntimeFramework primaryRuntimeFramework)
        {
            if (StringComparer.OrdinalIgnoreCase.Equals(primaryRuntimeFramework.Name, "Microsoft.NETCore.App") && IsOSPlatform(OSPlatform.Windows) && new Version(primaryRuntimeFramework.Version.Major, primaryRuntimeFramework.Version.Minor) >= new Version(5, 0) && buildClient.KnownFrameworkReferences != null)
            {
                // The lazy prefix makes the group capture the first run of digits and dots. For
                // example, "Microsoft Windows 10.0.19045" gives "10.0.19045".
                Regex regex = new Regex(".*?([0-9\\.]+).*");
                string osVersionText = regex.Match(GetOSDescription())?.Groups[1]?.Value;
                if (!string.IsNullOrEmpty(osVersionText) && Version.TryParse(osVersionText, out var osVersion))
                {
                    // The candidate pairs the runtime version with the detected OS version, for
                    // example .NETCoreApp 6.0 with windows 10.0.19045.
                    NuGetFramework candidateNativeFramework = new NuGetFramework(".NETCoreApp", new Version(primaryRuntimeFramework.Version.Major, primaryRuntimeFramework.Version.Minor), "windows", osVersion);
                    if (osVersion >= new Version(10, 0))
                    {
                        // Collects the TargetFramework of each known Windows SDK reference that
                        // has one. Materializing the array lets both orderings below reuse the
                        // same parsed frameworks.
                        IEnumerable<NuGetFramework> windowsSdkFrameworks = buildClient.KnownFrameworkReferences
                            .Where((Item knownFrameworkReference) => StringComparer.OrdinalIgnoreCase.Equals(knownFrameworkReference.Value, "Microsoft.Windows.SDK.NET.Ref"))
                            .Where((Item windowsSdkReference) => windowsSdkReference.Metadata.ContainsKey("TargetFramework"))
                            .Select((Item windowsSdkReference) => NuGetFramework.ParseFolder(windowsSdkReference.Metadata["TargetFramework"]))
                            .ToArray();
                        // CompareFrameworkCompatibility puts x before y when x is compatible with
                        // y, so the first entry is the one the others' compatibility checks rank
                        // highest. This first query only considers frameworks the OS-based
                        // candidate can use.
                        NuGetFramework highestCompatibleFramework = windowsSdkFrameworks
                            .Where((NuGetFramework x) => DefaultCompatibilityProvider.Instance.IsCompatible(candidateNativeFramework, x))
                            .OrderBy((NuGetFramework x) => x, Comparer<NuGetFramework>.Create(CompareFrameworkCompatibility))
                            .FirstOrDefault();
                        NuGetFramework highestFramework = windowsSdkFrameworks
                            .OrderBy((NuGetFramework x) => x, Comparer<NuGetFramework>.Create(CompareFrameworkCompatibility))
                            .FirstOrDefault();
                        // No Windows SDK reference carries a TargetFramework, so Windows 10.0.0 is
                        // assumed.
                        if (highestFramework == null)
                        {
                            return new NuGetFramework(".NETCoreApp", new Version(primaryRuntimeFramework.Version.Major, primaryRuntimeFramework.Version.Minor), "windows", new Version(10, 0, 0));
                        }

                        // The top-ranked SDK framework can be used on this OS version, so it is
                        // returned without a message.
                        if (highestFramework.Equals(highestCompatibleFramework))
                        {
                            return highestCompatibleFramework;
                        }

                        // The top-ranked SDK framework needs a newer OS than the detected one. It
                        // is still returned, after a message that lists the distinct SDK platform
                        // versions.
                        IEnumerable<Version> windowsSdkVersions = windowsSdkFrameworks.Select((NuGetFramework windowsSdkFrameworkReference) => windowsSdkFrameworkReference.PlatformVersion).Distinct();
                        buildClient.Logger.LogMessage($"Running under Windows {osVersion}, and there are Windows SDKs higher than the OS version available. " + "PostSharp may not be able to find or load some Windows-specific libraries.  Consider upgrading your OS. Installed Windows SDK versions compatible with current build tools are: " + string.Join(", ", windowsSdkVersions));
                        return highestFramework;
                    }

                    // Version equality needs an exact two-part match, so "8.1" matches but a value
                    // such as "6.1" does not and falls through to the warning below.
                    if (osVersion == new Version(7, 0) || osVersion == new Version(8, 0) || osVersion == new Version(8, 1))
                    {
                        return candidateNativeFramework;
                    }
                }

                // Reached when parsing fails or when the parsed version is neither 10.0 or later
                // nor one of the listed older versions. Execution then falls through to the plain
                // framework.
                buildClient.Logger.LogWarning("Running under Windows, but could not detect Windows version number from OSDescription \"" + GetOSDescription() + "\". PostSharp may not be able to find or load some Windows-specific libraries.");
            }

            // For example, runtime 6.0.5 gives .NETCoreApp,Version=v6.0.
            return new NuGetFramework(".NETCoreApp", new Version(primaryRuntimeFramework.Version.Major, primaryRuntimeFramework.Version.Minor));
        }

        /// <summary>
        /// Throws until EnsureRuntimePlatformCompatible has set the target RID.
        /// </summary>
        public virtual string GetRuntimeIdentifier()
        {
            return targetRuntimeIdentifier ?? throw new InvalidOperationException();
        }

        /// <summary>
        /// Prefers the version the build reports. If that is missing or does not parse, it asks the
        /// bare `dotnet` executable for `--version`. Returns false when neither gives a parsable
        /// version, leaving the out value null.
        /// </summary>
        public bool GetNetCoreSdkVersion(out NuGetVersion netCoreSdkVersion, CancellationToken cancellationToken)
        {
            netCoreSdkVersion = null;
            if (!string.IsNullOrEmpty(buildClient.NetCoreSdkVersion))
            {
                NuGetVersion.TryParse(buildClient.NetCoreSdkVersion, out netCoreSdkVersion);
            }

            if (netCoreSdkVersion == null)
            {
                // useImplicitCli lets this run before a target CLI has been chosen, because it
                // does not call GetDotNetCliCommand.
                if (!RunCliCommand("--version", out var commandOutput, cancellationToken, useImplicitCli: true))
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
        /// Only matters when the target RID differs from the SDK's RID, which happens only in the
        /// x86/x64 swaps chosen for Windows. The target-bitness CLI must then report the same SDK
        /// version as the native one.
        /// </summary>
        public bool EnsureTargetNetCoreSdkInstalled(NuGetVersion nativeNetCoreSdkVersion, CancellationToken cancellationToken)
        {
            // Ordinal-ignore-case comparison. For example, "win-x64" and "WIN-X64" count as the
            // same, so no CLI call is made.
            if (StringComparer.OrdinalIgnoreCase.Equals(sdkRuntimeIdentifier, targetRuntimeIdentifier))
            {
                return true;
            }

            string commandOutput;
            if (!RunCliCommand("--version", out commandOutput, cancellationToken))
            {
                buildClient.Logger.LogError("Unexpected error. .NET Core CLI (" + targetRuntimeIdentifier + ") not installed.");
                return false;
            }

            // A parse failure leaves targetRuntimeSdkVersion null, which differs from any non-null
            // native version, so it is reported as not installed.
            NuGetVersion.TryParse(commandOutput, out var targetRuntimeSdkVersion);
            if (targetRuntimeSdkVersion != nativeNetCoreSdkVersion)
            {
                buildClient.Logger.LogError($"The build targets {targetRuntimeIdentifier} platform and uses .NET Core SDK ({sdkRuntimeIdentifier}) {nativeNetCoreSdkVersion}, " + $"but platform specific .NET Core SDK {targetRuntimeIdentifier} {nativeNetCoreSdkVersion} is not installed.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Below the minimum is an error. Prerelease SDKs, and SDKs whose major.minor is above the
        /// maximum, only produce warnings, and those can be turned off with
        /// UnsupportedSdkWarningDisabled. Only major and minor are compared against the maximum, so
        /// every patch of the highest supported minor passes.
        /// </summary>
        public bool EnsureSdkCompatible(NuGetVersion netCoreSdkVersion)
        {
            string GetVersionRangeMessage()
            {
                return $"Supported SDK versions are {NetCoreConstants.MinimumSupportedSdkVersion} to {NetCoreConstants.MaximumSupportedSdkMinorVersion} (any revision).";
            }

            // Uses NuGetVersion ordering, so a prerelease of the minimum version sorts below it
            // and is rejected.
            if (netCoreSdkVersion < NetCoreConstants.MinimumSupportedSdkVersion)
            {
                buildClient.Logger.LogError("Detected .NET Core SDK " + netCoreSdkVersion.ToNormalizedString() + ". This SDK version is not supported by this version of PostSharp. " + GetVersionRangeMessage());
                return false;
            }

            // The else-if means a prerelease SDK gets only the prerelease warning, even when it is
            // also above the maximum.
            if (!buildClient.UnsupportedSdkWarningDisabled)
            {
                if (netCoreSdkVersion.IsPrerelease)
                {
                    buildClient.Logger.LogWarning("Detected .NET Core SDK " + netCoreSdkVersion.ToNormalizedString() + ". This SDK is a pre-release version and is not supported by PostSharp. Using it may result in a build failure. " + GetVersionRangeMessage());
                }
                else if (netCoreSdkVersion.Major > NetCoreConstants.MaximumSupportedSdkMinorVersion.Major || (netCoreSdkVersion.Major == NetCoreConstants.MaximumSupportedSdkMinorVersion.Major && netCoreSdkVersion.Minor > NetCoreConstants.MaximumSupportedSdkMinorVersion.Minor))
                {
                    buildClient.Logger.LogWarning("Detected .NET Core SDK " + netCoreSdkVersion.ToNormalizedString() + ". This SDK version was not tested on this version of PostSharp. Using it may result in a build failure. " + GetVersionRangeMessage());
                }
            }

            return true;
        }

        /// <summary>
        /// Warns once for each maximum-supported entry that shares the target's framework
        /// identifier and has a lower version than the target. It fails only for a non-Windows
        /// platform suffix, whatever the warning setting is.
        /// </summary>
        public bool EnsureTargetFrameworkCompatible(NuGetFramework targetFramework)
        {
            if (!buildClient.UnsupportedSdkWarningDisabled)
            {
                NuGetFramework[] maximumSupportedFrameworks = NetCoreConstants.MaximumSupportedFrameworks;
                foreach (NuGetFramework nuGetFramework in maximumSupportedFrameworks)
                {
                    // Double negation: this holds when the framework identifiers are equal and the
                    // target version is higher.
                    if (!(nuGetFramework.Framework != targetFramework.Framework) && targetFramework.Version > nuGetFramework.Version)
                    {
                        buildClient.Logger.LogWarning("Target framework " + targetFramework.GetShortFolderName() + " is not supported by this version of PostSharp. The build may fail. The latest supported version of this framework is " + nuGetFramework.GetShortFolderName() + ".");
                    }
                }
            }

            // Empty platform, or "Windows" in any case, is accepted. A suffix such as "android"
            // fails the build.
            if (!string.IsNullOrEmpty(targetFramework.Platform) && !StringComparer.OrdinalIgnoreCase.Equals(targetFramework.Platform, "Windows"))
            {
                buildClient.Logger.LogError("Target framework platform \"" + targetFramework.Platform + "\" of target framework \"" + targetFramework.GetShortFolderName() + "\" is not supported by this version of PostSharp. Code using PostSharp's aspects should be compiled as a part of .NET Standard project and then referenced by the platform-specific project (see https://www.docs-portal.example/links/xamarin-support for more information).");
                return false;
            }

            return true;
        }

        /// <summary>
        /// A directory given by the build is returned as it is, without checking that it exists.
        /// Otherwise the SDK list from `--list-sdks` is used.
        /// </summary>
        public bool GetNetCoreSdkDirectory(NuGetVersion netCoreSdkVersion, out string netCoreSdkDirectory, CancellationToken cancellationToken)
        {
            netCoreSdkDirectory = null;
            if (!string.IsNullOrEmpty(buildClient.NetCoreSdkDirectory))
            {
                netCoreSdkDirectory = buildClient.NetCoreSdkDirectory;
                return true;
            }

            if (!ReadInstalledSdkVersions(cancellationToken))
            {
                return false;
            }

            if (!GetSharedState().InstalledSdkVersions.TryGetValue(netCoreSdkVersion, out var sdk))
            {
                buildClient.Logger.LogError(string.Format("Could not detect .NET Core SDK directory for version {0}.", netCoreSdkVersion));
                return false;
            }

            // This is set before the existence check, so on that failure the out value still holds
            // the missing path while false is returned.
            netCoreSdkDirectory = sdk.Directory;
            if (!DirectoryExists(netCoreSdkDirectory))
            {
                buildClient.Logger.LogWarning(string.Format("Detected .NET Core SDK directory for version {0} does not exist: \"{1}\"", netCoreSdkVersion, netCoreSdkDirectory));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps each FrameworkReference to the RuntimeFrameworkName of its best matching known
        /// reference. Always returns true.
        /// </summary>
        public bool GetRuntimeFrameworkNames(out string[] runtimeFrameworkNames)
        {
            if (buildClient.FrameworkReferences != null)
            {
                List<string> runtimeFrameworkNamesList = new List<string>();
                NuGetFramework buildFramework = NuGetFramework.Parse(buildClient.TargetFramework);
                foreach (Item frameworkReference in buildClient.FrameworkReferences)
                {
                    Item bestKnownFrameworkReference = null;
                    NuGetFramework firstKnownFramework = null;
                    // Only known references with the same name and a TargetFramework are
                    // considered, and the match may be compatible in either direction with the
                    // project's framework.
                    foreach (Item knownFrameworkReference in buildClient.KnownFrameworkReferences)
                    {
                        if (StringComparer.OrdinalIgnoreCase.Equals(frameworkReference.Value, knownFrameworkReference.Value) && knownFrameworkReference.Metadata.TryGetValue("TargetFramework", out var targetFramework))
                        {
                            NuGetFramework nuGetFramework = NuGetFramework.Parse(targetFramework);
                            // A later candidate replaces the current one only when it is
                            // compatible with the current best. With net6.0 and net7.0 candidates,
                            // for example, net7.0 replaces net6.0 but not the other way round.
                            if ((DefaultCompatibilityProvider.Instance.IsCompatible(nuGetFramework, buildFramework) || DefaultCompatibilityProvider.Instance.IsCompatible(buildFramework, nuGetFramework)) && (bestKnownFrameworkReference == null || DefaultCompatibilityProvider.Instance.IsCompatible(nuGetFramework, firstKnownFramework)))
                            {
                                bestKnownFrameworkReference = knownFrameworkReference;
                                firstKnownFramework = nuGetFramework;
                            }
                        }
                    }

                    if (bestKnownFrameworkReference != null)
                    {
                        // Frameworks whose runtime pack is always copied locally are skipped,
                        // since they are not resolved as shared runtimes here.
                        string frameworkName = (bestKnownFrameworkReference.Metadata.ContainsKey("RuntimeFrameworkName") ? bestKnownFrameworkReference.Metadata["RuntimeFrameworkName"] : null);
                        string copyLocal = (bestKnownFrameworkReference.Metadata.ContainsKey("RuntimePackAlwaysCopyLocal") ? bestKnownFrameworkReference.Metadata["RuntimePackAlwaysCopyLocal"] : null);
                        if (frameworkName != null && !StringComparer.OrdinalIgnoreCase.Equals(copyLocal, "true"))
                        {
                            runtimeFrameworkNamesList.Add(frameworkName);
                        }
                    }
                }

                // When Microsoft.NETCore.App was not collected, the result is that single name and
                // any other names collected are dropped. Otherwise duplicates are removed.
                if (!runtimeFrameworkNamesList.Where((string x) => StringComparer.OrdinalIgnoreCase.Equals(x, "Microsoft.NETCore.App")).Any())
                {
                    runtimeFrameworkNames = new string[1]
                    {
                "Microsoft.NETCore.App"
                    };
                    return true;
                }

                runtimeFrameworkNames = runtimeFrameworkNamesList.Distinct().ToArray();
                return true;
            }

            // With no FrameworkReferences at all, only the base runtime is resolved.
            runtimeFrameworkNames = new string[1]
            {
            "Microsoft.NETCore.App"
            };
            return true;
        }

        /// <summary>
        /// Resolves each framework name in turn and stops at the first failure. The roll-forward
        /// result is taken from the first framework, then overwritten by the one named exactly
        /// "Microsoft.NETCore.App" (an ordinal comparison).
        /// </summary>
        public bool GetRuntimeFrameworkVersion(NuGetVersion netCoreSdkVersion, string[] runtimeFrameworkNames, out RuntimeFramework[] runtimeFrameworks, out NetCoreRollForwardKind? rollForwardBehavior, CancellationToken cancellationToken)
        {
            List<RuntimeFramework> runtimeFrameworkList = new List<RuntimeFramework>();
            rollForwardBehavior = null;
            foreach (string runtimeFrameworkName in runtimeFrameworkNames)
            {
                RuntimeFramework? runtimeFramework;
                NetCoreRollForwardKind? rollForwardBehavior2;
                if (!GetRuntimeFrameworkVersion(netCoreSdkVersion, runtimeFrameworkName, out runtimeFramework, out rollForwardBehavior2, cancellationToken))
                {
                    runtimeFrameworks = null;
                    return false;
                }

                runtimeFrameworkList.Add(runtimeFramework.Value);
                if (!rollForwardBehavior.HasValue || runtimeFrameworkName == "Microsoft.NETCore.App")
                {
                    rollForwardBehavior = rollForwardBehavior2;
                }
            }

            runtimeFrameworks = runtimeFrameworkList.ToArray();
            return true;
        }

        /// <summary>
        /// Picks one installed runtime of the given framework. An explicit ToolsRuntimeVersion
        /// takes priority and always means roll-forward Disable. Otherwise the choice is based on
        /// the SDK's own runtime version or on the SDK version. On success the installed directory
        /// is attached through the SharedState lookup at the end.
        /// </summary>
        internal bool GetRuntimeFrameworkVersion(NuGetVersion netCoreSdkVersion, string runtimeFrameworkName, out RuntimeFramework? runtimeFramework, out NetCoreRollForwardKind? rollForwardBehavior, CancellationToken cancellationToken)
        {
            runtimeFramework = null;
            NuGetVersion selectedRuntimeVersion = null;
            rollForwardBehavior = null;
            buildClient.Logger.LogVerbose("Detecting a suitable " + runtimeFrameworkName + " runtime version to execute PostSharp.");
            // Every branch below searches SharedState, so the runtime list has to be loaded first.
            if (!ReadInstalledRuntimeVersions(cancellationToken))
            {
                return false;
            }

            // The number of dots in the override decides the mode. For example, "6" matches major
            // only, "6.0" matches major and minor, "6.0.5" must match exactly, and
            // "7.0.0-preview.1" takes the prerelease branch.
            if (!string.IsNullOrEmpty(buildClient.ToolsRuntimeVersion))
            {
                if (StringComparer.OrdinalIgnoreCase.Equals(runtimeFrameworkName, "Microsoft.NETCore.App"))
                {
                    buildClient.Logger.LogMessage("User runtime version override: {0}.", buildClient.ToolsRuntimeVersion);
                }

                NuGetVersion userOverriddenVersion;
                if (!NuGetVersion.TryParse(buildClient.ToolsRuntimeVersion, out userOverriddenVersion))
                {
                    buildClient.Logger.LogError("Invalid value \"{0}\" of the ToolsRuntimeVersion property: Unable to parse.", buildClient.ToolsRuntimeVersion);
                    return false;
                }

                // Counts the dots in the raw text rather than in the parsed version, because
                // NuGetVersion fills in missing parts with zero.
                int components = buildClient.ToolsRuntimeVersion.Count((char c) => c == '.');
                if (components < 2 && string.IsNullOrEmpty(userOverriddenVersion.Release))
                {
                    // Takes the stable runtime of this framework that was listed last, matching on
                    // major and, when a minor was given, on minor too, and not below the supported
                    // minimum.
                    NuGetVersion bestRuntimeMatchVersion = GetSharedState().InstalledRuntimeFrameworks.Values.Where((CliRuntimeFrameworkInfo v) => v.Name == runtimeFrameworkName).Where((CliRuntimeFrameworkInfo v) => !v.Version.IsPrerelease).Where((CliRuntimeFrameworkInfo v) => v.Version.Major == userOverriddenVersion.Major && (components == 0 || v.Version.Minor == userOverriddenVersion.Minor)).Where((CliRuntimeFrameworkInfo v) => v.Version >= NetCoreConstants.MinimumSupportedRuntimeVersion)
                        .OrderByDescending((CliRuntimeFrameworkInfo v) => v.Order)
                        .FirstOrDefault().Version;
                    if (bestRuntimeMatchVersion == null)
                    {
                        buildClient.Logger.LogError("Invalid value \"" + buildClient.ToolsRuntimeVersion + "\" of the ToolsRuntimeVersion property: " + $"No matching version equals or above {NetCoreConstants.MinimumSupportedRuntimeVersion} is installed. Please install a compatible runtime and restart Visual Studio.");
                        return false;
                    }

                    selectedRuntimeVersion = bestRuntimeMatchVersion;
                    rollForwardBehavior = NetCoreRollForwardKind.Disable;
                    buildClient.Logger.LogVerbose("Selecting the highest available minor version: {0}.", selectedRuntimeVersion);
                }
                else if (!string.IsNullOrEmpty(userOverriddenVersion.Release))
                {
                    // An exact prerelease match is tried first. Only frameworks other than
                    // Microsoft.NETCore.App may fall back to a nearby version.
                    if (!GetSharedState().InstalledRuntimeFrameworks.ContainsKey((runtimeFrameworkName, userOverriddenVersion)))
                    {
                        if (StringComparer.OrdinalIgnoreCase.Equals(runtimeFrameworkName, "Microsoft.NETCore.App"))
                        {
                            buildClient.Logger.LogError("Invalid value \"" + buildClient.ToolsRuntimeVersion + "\" of the ToolsRuntimeVersion property: No matching " + runtimeFrameworkName + " runtime version is installed. Please install the specified runtime version and restart Visual Studio.");
                            return false;
                        }

                        // The fallback looks for the same major.minor at or above the requested
                        // prerelease. Ascending Order picks the earliest listed such runtime.
                        NuGetVersion bestRuntimeMatchVersion = GetSharedState().InstalledRuntimeFrameworks.Values.Where((CliRuntimeFrameworkInfo v) => v.Name == runtimeFrameworkName).Where((CliRuntimeFrameworkInfo v) => v.Version.Major == userOverriddenVersion.Major && v.Version.Minor == userOverriddenVersion.Minor).Where((CliRuntimeFrameworkInfo v) => v.Version >= userOverriddenVersion)
                            .OrderBy((CliRuntimeFrameworkInfo v) => v.Order)
                            .FirstOrDefault().Version;
                        if (bestRuntimeMatchVersion == null)
                        {
                            buildClient.Logger.LogError("Invalid value \"" + buildClient.ToolsRuntimeVersion + "\" of the ToolsRuntimeVersion property: No matching " + runtimeFrameworkName + " runtime version is installed. Please install the specified runtime version and restart Visual Studio.");
                            return false;
                        }

                        buildClient.Logger.LogVerbose("Selecting the higher preview version: {0}.", bestRuntimeMatchVersion);
                        selectedRuntimeVersion = bestRuntimeMatchVersion;
                        rollForwardBehavior = NetCoreRollForwardKind.Disable;
                    }
                    else
                    {
                        buildClient.Logger.LogVerbose("Selecting the exact preview version: {0}.", userOverriddenVersion);
                        selectedRuntimeVersion = userOverriddenVersion;
                        rollForwardBehavior = NetCoreRollForwardKind.Disable;
                    }
                }
                else
                {
                    // The exact-version path. For example, "6.0.5" must be at least the supported
                    // minimum and must itself be installed for this framework.
                    if (userOverriddenVersion < NetCoreConstants.MinimumSupportedRuntimeVersion)
                    {
                        buildClient.Logger.LogError("Invalid value \"" + buildClient.ToolsRuntimeVersion + "\" of the ToolsRuntimeVersion property: " + $"PostSharp supports only version {NetCoreConstants.MinimumSupportedRuntimeVersion} or above.");
                        return false;
                    }

                    if (!GetSharedState().InstalledRuntimeFrameworks.ContainsKey((runtimeFrameworkName, userOverriddenVersion)))
                    {
                        buildClient.Logger.LogError("Invalid value \"" + buildClient.ToolsRuntimeVersion + "\" of the ToolsRuntimeVersion property: The specified runtime version is not installed. Please install the runtime, then restart Visual Studio.");
                        return false;
                    }

                    buildClient.Logger.LogVerbose("Selecting the exact version: {0}.", userOverriddenVersion);
                    selectedRuntimeVersion = userOverriddenVersion;
                    rollForwardBehavior = NetCoreRollForwardKind.Disable;
                }
            }
            else
            {
                // With no override, the runtime that the SDK itself runs on (from its
                // dotnet.runtimeconfig.json) sets the baseline when it can be read.
                NuGetVersion sdkRuntimeVersion = null;
                sdkRuntimeVersion = ReadSdkRuntimeVersion(netCoreSdkVersion, runtimeFrameworkName, cancellationToken);
                if (sdkRuntimeVersion != null)
                {
                    // Stable SDK: takes the last-listed stable runtime with the same major.minor
                    // and a patch no lower than the SDK's. For example, with baseline 6.0.5 and
                    // 6.0.3, 6.0.8 and 7.0.1 installed, only 6.0.8 qualifies.
                    if (!netCoreSdkVersion.IsPrerelease)
                    {
                        buildClient.Logger.LogDiagnosticMessage($"Searching for the latest {runtimeFrameworkName} runtime patch compatible with SDK {netCoreSdkVersion}. Minimum runtime version is {sdkRuntimeVersion}.");
                        NuGetVersion bestRuntimeVersion = (from v in GetSharedState().InstalledRuntimeFrameworks.Values.Where((CliRuntimeFrameworkInfo v) => v.Name == runtimeFrameworkName).OrderByDescending((CliRuntimeFrameworkInfo v) => v.Order)
                                .Select((CliRuntimeFrameworkInfo v) => v.Version)
                                    where !v.IsPrerelease
                                    where v.Major == sdkRuntimeVersion.Major && v.Minor == sdkRuntimeVersion.Minor && v.Patch >= sdkRuntimeVersion.Patch
                                    select v).FirstOrDefault();
                        if (bestRuntimeVersion != null)
                        {
                            selectedRuntimeVersion = bestRuntimeVersion;
                            buildClient.Logger.LogDiagnosticMessage("Detected SDK runtime version's latest patch: {0}.", selectedRuntimeVersion);
                            rollForwardBehavior = NetCoreRollForwardKind.Minor;
                        }
                        else
                        {
                            buildClient.Logger.LogError($"Could not find any {runtimeFrameworkName} runtime compatible with SDK {netCoreSdkVersion}.");
                            return false;
                        }
                    }
                    else
                    {
                        buildClient.Logger.LogDiagnosticMessage($"Searching for preview runtime version compatible with SDK {netCoreSdkVersion}. Required version is {sdkRuntimeVersion}.");
                        // A preview SDK prefers its exact runtime version and never rolls forward
                        // from it.
                        if (GetSharedState().InstalledRuntimeFrameworks.ContainsKey((runtimeFrameworkName, sdkRuntimeVersion)))
                        {
                            selectedRuntimeVersion = sdkRuntimeVersion;
                            buildClient.Logger.LogDiagnosticMessage("Detected preview SDK exact runtime version: {0}.", selectedRuntimeVersion);
                            rollForwardBehavior = NetCoreRollForwardKind.Disable;
                        }
                        else
                        {
                            // Otherwise the first two prerelease labels must match. For example,
                            // 7.0.0-preview.5.22301.12 matches any installed 7.0 runtime labelled
                            // preview.5.
                            string[] runtimeFrameworkReleaseLabels = sdkRuntimeVersion.ReleaseLabels.ToArray();
                            NuGetVersion bestRuntimeVersion = (from v in (from v in GetSharedState().InstalledRuntimeFrameworks.Values.Where((CliRuntimeFrameworkInfo v) => v.Name == runtimeFrameworkName)
                                            .OrderByDescending((CliRuntimeFrameworkInfo v) => v.Order)
                                            .Select((CliRuntimeFrameworkInfo v) => (Version: v.Version, ReleaseLabels: v.Version.ReleaseLabels.ToArray()))
                                                        where v.Version.IsPrerelease && v.ReleaseLabels.Length >= 2
                                                        where v.Version.Major == sdkRuntimeVersion.Major && v.Version.Minor == sdkRuntimeVersion.Minor && v.ReleaseLabels[0] == runtimeFrameworkReleaseLabels[0] && v.ReleaseLabels[1] == runtimeFrameworkReleaseLabels[1]
                                                        select v).Select((v) => v.Version)
                                    select v).FirstOrDefault();
                            if (bestRuntimeVersion != null)
                            {
                                selectedRuntimeVersion = bestRuntimeVersion;
                                buildClient.Logger.LogDiagnosticMessage("Detected close version to preview SDK runtime version: {0}.", selectedRuntimeVersion);
                                rollForwardBehavior = NetCoreRollForwardKind.Disable;
                            }
                            else
                            {
                                buildClient.Logger.LogError($"Could not find preview runtime compatible with SDK {netCoreSdkVersion}.");
                                return false;
                            }
                        }
                    }
                }
                else if (!netCoreSdkVersion.IsPrerelease)
                {
                    // No readable SDK runtime version and a stable SDK: accepts any stable runtime
                    // with the SDK's major and a minor no lower than its minor. For example, SDK
                    // 6.0.400 accepts 6.0.x or 6.1.x, and the last listed wins.
                    NuGetVersion bestRuntimeVersion = (from v in (from v in GetSharedState().InstalledRuntimeFrameworks.Values.Where((CliRuntimeFrameworkInfo v) => v.Name == runtimeFrameworkName)
                                    .OrderByDescending((CliRuntimeFrameworkInfo v) => v.Order)
                                    .Select((CliRuntimeFrameworkInfo v) => v.Version)
                                    where !v.IsPrerelease
                                    select v).Where((NuGetVersion v) => v.Major == netCoreSdkVersion.Major && !(v.Minor < netCoreSdkVersion.Minor))
                                select v).FirstOrDefault();
                    if (bestRuntimeVersion != null)
                    {
                        selectedRuntimeVersion = bestRuntimeVersion;
                        buildClient.Logger.LogDiagnosticMessage("Detected SDK runtime version's latest patch: {0}.", selectedRuntimeVersion);
                        rollForwardBehavior = NetCoreRollForwardKind.Minor;
                    }
                    else
                    {
                        buildClient.Logger.LogError($"Could not find any runtime compatible with SDK {netCoreSdkVersion}.");
                        return false;
                    }
                }
                else
                {
                    // Prerelease SDK without a baseline: only prerelease runtimes with the same
                    // major.minor qualify.
                    NuGetVersion bestRuntimeVersion = (from v in (from v in GetSharedState().InstalledRuntimeFrameworks.Values.Where((CliRuntimeFrameworkInfo v) => v.Name == runtimeFrameworkName)
                                    .OrderByDescending((CliRuntimeFrameworkInfo v) => v.Order)
                                    .Select((CliRuntimeFrameworkInfo v) => v.Version)
                                    where v.IsPrerelease
                                    select v).Where((NuGetVersion v) => v.Major == netCoreSdkVersion.Major && v.Minor == netCoreSdkVersion.Minor)
                                select v).FirstOrDefault();
                    if (bestRuntimeVersion != null)
                    {
                        selectedRuntimeVersion = bestRuntimeVersion;
                        buildClient.Logger.LogDiagnosticMessage("Detected SDK runtime version's latest preview: {0}.", bestRuntimeVersion);
                        rollForwardBehavior = NetCoreRollForwardKind.Minor;
                    }
                    else
                    {
                        buildClient.Logger.LogError($"Could detect preview runtime compatible with SDK {netCoreSdkVersion}.");
                        return false;
                    }
                }
            }

            // Every branch above either sets a version or returns, so this guards against a null
            // selection.
            if (selectedRuntimeVersion == null)
            {
                buildClient.Logger.LogError($"Could not detect runtime for sdk {netCoreSdkVersion}.");
                return false;
            }

            // The directory comes from the cache, so the chosen version must be a key there for
            // this exact framework name.
            if (!GetSharedState().InstalledRuntimeFrameworks.TryGetValue((runtimeFrameworkName, selectedRuntimeVersion), out var cliRuntimeFramework))
            {
                buildClient.Logger.LogError($"Could not detect directory for selected {runtimeFrameworkName} runtime version {selectedRuntimeVersion}.");
                return false;
            }

            buildClient.Logger.LogDiagnosticMessage($"Using runtime version {selectedRuntimeVersion} in directory {cliRuntimeFramework.Directory}. Rollforward behavior: {rollForwardBehavior}");
            runtimeFramework = new RuntimeFramework(runtimeFrameworkName, selectedRuntimeVersion, cliRuntimeFramework.Directory);
            return true;
        }

        /// <summary>
        /// Returns the Microsoft.NETCore.App version from the SDK's dotnet.runtimeconfig.json, or
        /// null when the directory, the file or a parsable version is missing. Callers read null as
        /// "no baseline" and use other rules.
        /// </summary>
        private NuGetVersion ReadSdkRuntimeVersion(NuGetVersion netCoreSdkVersion, string runtimeFrameworkName, CancellationToken cancellationToken)
        {
            if (!GetNetCoreSdkDirectory(netCoreSdkVersion, out var sdkDirectory, cancellationToken))
            {
                buildClient.Logger.LogDiagnosticMessage("Failed to determine SDK directory.");
                return null;
            }

            string runtimeConfigPath = Path.Combine(sdkDirectory, "dotnet.runtimeconfig.json");
            if (!FileExists(runtimeConfigPath))
            {
                buildClient.Logger.LogDiagnosticMessage("SDK runtimeconfig.json does not exist: " + runtimeConfigPath);
                return null;
            }

            // Any missing JSON level becomes null through the null-conditional chain instead of
            // throwing.
            JToken runtimeConfig = JToken.Parse(FileReadAllText(runtimeConfigPath));
            string frameworkName = runtimeConfig?["runtimeOptions"]?["framework"]?["name"]?.Value<string>();
            string frameworkVersion = runtimeConfig?["runtimeOptions"]?["framework"]?["version"]?.Value<string>();
            buildClient.Logger.LogDiagnosticMessage("SDK runtime framework string: {0}.", frameworkName);
            buildClient.Logger.LogDiagnosticMessage("SDK runtime version string: {0}.", frameworkVersion);
            // The name must be exactly Microsoft.NETCore.App even when another framework is being
            // resolved, so that framework's baseline is the SDK's base runtime version.
            if (frameworkName == "Microsoft.NETCore.App" && frameworkVersion != null && NuGetVersion.TryParse(frameworkVersion, out var sdkRuntimeVersion))
            {
                return sdkRuntimeVersion;
            }

            return null;
        }

        /// <summary>
        /// Runs the chosen CLI, or the bare executable when useImplicitCli is set, with
        /// COREHOST_TRACE set to 0 so that host tracing is off for the child process.
        /// </summary>
        protected virtual bool InvokeTool(string command, out int exitCode, out string commandOutput, CancellationToken cancellationToken, bool useImplicitCli = false)
        {
            return ToolInvocationHelper.InvokeTool(buildClient.Logger, useImplicitCli ? NetCoreConstants.DotNetCliExecutable : GetDotNetCliCommand(), command, null, out exitCode, out commandOutput, new (string, string)[] { ("COREHOST_TRACE", "0") });
        }

        /// <summary>
        /// Overridable so a derived class can supply its own cache instead of the process-wide one.
        /// </summary>
        protected virtual NetCoreResolver.SharedState GetSharedState()
        {
            return sharedState;
        }

        /// <summary>
        /// File-system wrappers, overridable like the runtime wrappers above.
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
        /// Turns a CLI call into true/false, logging the reason for each failure. Success also
        /// requires output that is not just whitespace, so callers can parse commandOutput without
        /// a null check.
        /// </summary>
        private bool RunCliCommand(string command, out string commandOutput, CancellationToken cancellationToken, bool useImplicitCli = false)
        {
            commandOutput = null;
            try
            {
                // Exit code 1 is reported as the CLI not supporting the argument. Any other
                // non-zero result gets a generic message that includes the tool output.
                if (!InvokeTool(command, out var exitCode, out commandOutput, cancellationToken, useImplicitCli))
                {
                    if (exitCode == 1)
                    {
                        buildClient.Logger.LogError(string.Format("The version of dotnet.exe installed on your computer does not support the {0} argument. Please install .NET Core SDK {1} or later.", "--list-runtimes", NetCoreConstants.MinimumSupportedSdkVersion));
                        return false;
                    }

                    buildClient.Logger.LogError("Invocation of \"{0} {1}\" failed with exit code {2}. Tool output:\n{3}", GetDotNetCliCommand(), command, exitCode, commandOutput);
                    return false;
                }
            }
            catch (Win32Exception ex) when (ex.ErrorCode == -2147467259)
            {
                // Only a Win32Exception with this specific error code is caught here. Other
                // exceptions from starting the tool propagate to the caller.
                buildClient.Logger.LogError($".NET Core SDK is not installed on your computer or the current value of PATH environment values does not contain .NET Core SDK directory. Please install .NET Core SDK {NetCoreConstants.MinimumSupportedSdkVersion} or later.");
                return false;
            }

            // An empty output is an error even when the tool reported success, because every
            // caller parses the output.
            if (string.IsNullOrWhiteSpace(commandOutput))
            {
                buildClient.Logger.LogError("\"{0} {1}\" did not return any output.", GetDotNetCliCommand(), command);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses `dotnet --list-sdks` into SharedState once. When the CLI call fails it returns
        /// false without marking the list as loaded.
        /// </summary>
        private bool ReadInstalledSdkVersions(CancellationToken cancellationToken)
        {
            // Compares against true because the flag is a nullable bool, and null means the list
            // has not been loaded.
            if (GetSharedState().InstalledSdkVersionsResult == true)
            {
                buildClient.Logger.LogVerbose("List of installed .NET Core SDKs is already loaded.");
                return true;
            }

            buildClient.Logger.LogVerbose("Getting list of installed .NET Core runtimes.");
            string commandOutput;
            if (!RunCliCommand("--list-sdks", out commandOutput, cancellationToken))
            {
                return false;
            }

            // Matches lines such as "6.0.100 [/usr/share/dotnet/sdk]", giving version "6.0.100"
            // and directory "/usr/share/dotnet/sdk".
            Regex regex = new Regex("\\s*(?<version>[^ ]*) \\[(?<directory>[^\\]]*)\\]\\s*");
            int order = 0;
            string[] lines = commandOutput.Split(new char[1]
            {
            '\n'
            });
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                Match match = regex.Match(line);
                if (!match.Success)
                {
                    buildClient.Logger.LogWarning(string.Format("Cannot parse the output of 'dotnet {0}': invalid line: {{0}}", "--list-sdks"), line);
                    continue;
                }

                string sdkVersion = match.Groups["version"].Value;
                string directory = match.Groups["directory"].Value;
                buildClient.Logger.LogDiagnosticMessage("Detected sdk version " + sdkVersion + " under \"" + directory + "\".");
                NuGetVersion nuGetVersion = NuGetVersion.Parse(sdkVersion);
                // The CLI prints the parent directory, so the normalized version is appended,
                // giving for example /usr/share/dotnet/sdk/6.0.100.
                string sdkPath = Path.Combine(directory, nuGetVersion.ToString());
                // Entries whose directory is missing, and repeats of a version already cached, are
                // skipped without using up an order number.
                if (DirectoryExists(sdkPath) && !GetSharedState().InstalledSdkVersions.TryGetValue(nuGetVersion, out var _))
                {
                    GetSharedState().InstalledSdkVersions.Add(nuGetVersion, new CliSdkVersionInfo(nuGetVersion, sdkPath, order++));
                }
            }

            // Set only after the whole output has been processed. Lines that did not match were
            // logged and skipped, not treated as failures.
            GetSharedState().InstalledSdkVersionsResult = true;
            return true;
        }

        /// <summary>
        /// Same load-once pattern as the SDK list, applied to `dotnet --list-runtimes`.
        /// </summary>
        private bool ReadInstalledRuntimeVersions(CancellationToken cancellationToken)
        {
            if (GetSharedState().InstalledRuntimeVersionsResult == true)
            {
                buildClient.Logger.LogVerbose("List of installed .NET Core runtimes is already loaded.");
                return true;
            }

            buildClient.Logger.LogVerbose("Getting list of installed .NET Core runtimes.");
            string commandOutput;
            if (!RunCliCommand("--list-runtimes", out commandOutput, cancellationToken))
            {
                return false;
            }

            // Matches lines such as "Microsoft.NETCore.App 6.0.5
            // [/usr/share/dotnet/shared/Microsoft.NETCore.App]", capturing the name, the version
            // and the parent directory.
            Regex regex = new Regex("\\s*(?<name>[^ ]*) (?<version>[^ ]*) \\[(?<directory>[^\\]]*)\\]\\s*");
            int order = 0;
            string[] lines = commandOutput.Split(new char[1]
            {
            '\n'
            });
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                Match match = regex.Match(line);
                if (!match.Success)
                {
                    buildClient.Logger.LogWarning(string.Format("Cannot parse the output of 'dotnet {0}': invalid line: {{0}}", "--list-runtimes"), line);
                    continue;
                }

                string frameworkName = match.Groups["name"].Value;
                string frameworkVersion = match.Groups["version"].Value;
                string frameworkDirectory = match.Groups["directory"].Value;
                buildClient.Logger.LogDiagnosticMessage("Detected " + frameworkName + " runtime version " + frameworkVersion + " under \"" + frameworkDirectory + "\".");
                NuGetVersion nuGetVersion = NuGetVersion.Parse(frameworkVersion);
                string frameworkPath = Path.Combine(frameworkDirectory, nuGetVersion.ToString());
                // A single order counter is shared across all framework names, so Order compares
                // positions in the whole listing.
                if (DirectoryExists(frameworkPath) && !GetSharedState().InstalledRuntimeFrameworks.TryGetValue((frameworkName, nuGetVersion), out var _))
                {
                    GetSharedState().InstalledRuntimeFrameworks.Add((frameworkName, nuGetVersion), new CliRuntimeFrameworkInfo(frameworkName, nuGetVersion, frameworkPath, order++));
                }
            }

            GetSharedState().InstalledRuntimeVersionsResult = true;
            return true;
        }

        /// <summary>
        /// Comparison used for ordering frameworks: 0 when each is compatible with the other, -1
        /// when only x is compatible with y, and 1 otherwise, which includes the case where neither
        /// is compatible with the other.
        /// </summary>
        internal static int CompareFrameworkCompatibility(NuGetFramework x, NuGetFramework y)
        {
            bool xCompatibleWithY = DefaultCompatibilityProvider.Instance.IsCompatible(x, y);
            bool yCompatibleWithX = DefaultCompatibilityProvider.Instance.IsCompatible(y, x);
            if (xCompatibleWithY && yCompatibleWithX)
            {
                return 0;
            }

            // For example, with x = net7.0-windows10.0.19041 and y = net6.0-windows10.0.17763, x
            // is compatible with y but not the reverse, so x sorts first.
            if (xCompatibleWithY)
            {
                return -1;
            }

            return 1;
        }
    }
}
