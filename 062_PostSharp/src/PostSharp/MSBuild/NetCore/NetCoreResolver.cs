/*
 * Works out how the build should run the tool under .NET Core: which dotnet CLI executable and
 * runtime identifier to use, which SDK version and directory apply, and which runtime framework
 * name, version and directory to pick. It checks each against supported ranges and reports errors
 * or warnings through the build client's logger. Values come first from properties of the
 * IBuildClient; when those are empty, it runs the dotnet CLI (--version, --list-sdks,
 * --list-runtimes) and parses the output. EnsureRuntimePlatformCompatible must succeed before
 * anything that runs the CLI, because GetDotNetCliCommand throws until it has stored the chosen
 * executable. SDK and runtime lists are parsed once into a static SharedState that is reused by
 * every instance not overriding GetSharedState.
 */
using Microsoft.Build.Framework;
using NuGet.Frameworks;
using NuGet.Versioning;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using PostSharp.Compiler.Client;
using Constants = PostSharp.MSBuild.NetCore.NetCoreConstants;
using Environment = System.Environment;
using Newtonsoft.Json.Linq;

namespace PostSharp.MSBuild.NetCore
{
    /// <summary>
    /// Expected misconfiguration is reported by logging an error and returning false. Unsupported
    /// operating systems or process architectures in InitializeRuntimePlatform throw
    /// InvalidOperationException instead. The environment, file system and process invocation are
    /// reached through virtual members, so a subclass can substitute them.
    /// </summary>
    class NetCoreResolver
    {
        private readonly IBuildClient buildClient;
        /// <summary>
        /// Set only by EnsureRuntimePlatformCompatible. They stay null before that call or after it
        /// fails, and then GetDotNetCliCommand and GetRuntimeIdentifier throw.
        /// </summary>
        private string targetDotNetCoreCli;
        private string targetRuntimeIdentifier;

        public NetCoreResolver( IBuildClient buildClient )
        {
            this.buildClient = buildClient;
        }


#region Independent environment apis

        /// <summary>
        /// The rest of the class queries the process architecture, OS, bitness and environment
        /// variables only through these virtual wrappers, so an override can simulate another
        /// machine.
        /// </summary>
        public virtual Architecture GetProcessArchitecture() => RuntimeInformation.ProcessArchitecture;

        public virtual bool IsOSPlatform( OSPlatform platform ) => RuntimeInformation.IsOSPlatform( platform );

        public virtual bool Is64BitOperatingSystem() => Environment.Is64BitOperatingSystem;

        public virtual string GetEnvironmentVariable( string variable ) => Environment.GetEnvironmentVariable( variable );
        
#endregion


        /// <summary>
        /// Checks the project's platform target against the machine, case-insensitively. An empty
        /// value or "anycpu" always passes. "x86" passes only on Windows, and "x64" only on a
        /// 64-bit OS. Any other string, for example "arm64", logs an error and returns false.
        /// </summary>
        public bool EnsureProcessorArchitectureCompatible()
        {
            if ( string.IsNullOrEmpty( this.buildClient.ProcessorArchitecture ) || this.buildClient.ProcessorArchitecture.Equals( "anycpu", StringComparison.OrdinalIgnoreCase ) )
            {
                return true;
            }
            else if ( this.buildClient.ProcessorArchitecture.Equals( "x86", StringComparison.OrdinalIgnoreCase ) )
            {
                if ( this.IsOSPlatform( OSPlatform.Windows ) )
                {
                    return true;
                }
                else
                {
                    this.buildClient.Logger.LogError( $"This version of PostSharp does not support building projects with \"x86\" platform target on Linux/macOS." );
                    return false;
                }
            }
            else if ( this.buildClient.ProcessorArchitecture.Equals( "x64", StringComparison.OrdinalIgnoreCase ) )
            {
                if ( this.Is64BitOperatingSystem() )
                {
                    return true;
                }
                else
                {
                    this.buildClient.Logger.LogError( $"This version of PostSharp does not support building projects with \"x64\" platform target on 32-bit operating systems." );
                    return false;
                }
            }
            else
            {
                this.buildClient.Logger.LogError( $"This version of PostSharp does not support building projects with \"{this.buildClient.ProcessorArchitecture}\" platform target." );
                return false;
            }
        }


        /// <summary>
        /// Writes the chosen CLI command and runtime identifier straight into the instance fields
        /// through out arguments. When InitializeRuntimePlatform returns false, both fields are
        /// left null.
        /// </summary>
        public bool EnsureRuntimePlatformCompatible()
        {
            return this.InitializeRuntimePlatform( out this.targetDotNetCoreCli, out this.targetRuntimeIdentifier );
        }


        /// <summary>
        /// Chooses the dotnet executable and runtime identifier. Outside Windows it always uses the
        /// default executable with the inferred identifier. On Windows, a project targeting the
        /// other Intel architecture than the current process is sent to the alternate dotnet
        /// installation under Program Files.
        /// </summary>
        internal bool InitializeRuntimePlatform( out string dotnetCliCommand, out string runtimeIdentifier )
        {
            var processArchitecture = this.GetProcessArchitecture();

            // An identifier supplied by the build client wins; only when it is null or empty is
            // one built from the OS and process architecture.
            var targetRuntimeIdentifier = this.buildClient.NetCoreSdkRuntimeIdentifier;
            if ( string.IsNullOrEmpty( targetRuntimeIdentifier ) )
            {
                // Infer runtime identifier from current OS and architecture.

                if ( this.IsOSPlatform( OSPlatform.Windows ) )
                {
                    // For example, a 64-bit process yields "x64" from Architecture.ToString(),
                    // giving "win-x64"; an Arm64 process on Linux gives "linux-arm64".
                    targetRuntimeIdentifier = "win-" + processArchitecture.ToString().ToLowerInvariant();
                }
                else if ( this.IsOSPlatform( OSPlatform.Linux ) )
                {
                    targetRuntimeIdentifier = "linux-" + processArchitecture.ToString().ToLowerInvariant();
                }
                else if ( this.IsOSPlatform( OSPlatform.OSX ) )
                {
                    targetRuntimeIdentifier = "osx-" + processArchitecture.ToString().ToLowerInvariant();
                }
                else
                {
                    throw new InvalidOperationException( "Unsupported operating system." );
                }
            }


            // On Windows the alternate architecture is decided from the process: an x86 process
            // looks for x64 tools, and an x64 process looks for x86 tools.
            if ( this.IsOSPlatform( OSPlatform.Windows ) )
            {
                Architecture runtimeSdkArchitecture;
                string programFilesEnvironmentVariable;
                string targetRuntimeIdentifierOnAlternateArchitecture;

                if ( processArchitecture == Architecture.X86 )
                {
                    // When running 32-bit on 64-bit, on Windows - Intel, we target x64.
                    
                    runtimeSdkArchitecture = Architecture.X64;
                    programFilesEnvironmentVariable = "PROGRAMW6432";
                    // Keeps only the OS prefix before the first '-' and appends the other
                    // architecture, so "win-x86" becomes "win-x64".
                    targetRuntimeIdentifierOnAlternateArchitecture = targetRuntimeIdentifier.Split( '-' )[0] + "-x64";
                }
                else if ( processArchitecture == Architecture.X64 )
                {
                    // When running 64-bit, on Windows - Intel, we target x32.
                    
                    if ( !this.Is64BitOperatingSystem() )
                    {
                        throw new InvalidOperationException( "Targeting x64 on 32bit OS." );
                    }
                    else
                    {
                        Debug.Assert( processArchitecture == Architecture.X64 );
                        Debug.Assert( this.Is64BitOperatingSystem() );

                        runtimeSdkArchitecture = Architecture.X86;
                        programFilesEnvironmentVariable = "PROGRAMFILES(X86)";
                        // Same transformation in the other direction: "win-x64" becomes "win-x86".
                        targetRuntimeIdentifierOnAlternateArchitecture = targetRuntimeIdentifier.Split( '-' )[0] + "-x86";
                    }
                }
                else
                {
                    // Any other process architecture on Windows, such as Arm64, is rejected here
                    // before the project's platform target is looked at.
                    throw new InvalidOperationException( "Running on unsupported processor architecture." );
                }

                // An empty or "anycpu" target, or one equal to the process architecture name, runs
                // the default dotnet executable with the identifier computed above.
                if ( string.IsNullOrEmpty( this.buildClient.ProcessorArchitecture ) || StringComparer.OrdinalIgnoreCase.Equals( this.buildClient.ProcessorArchitecture, "anycpu" ) || StringComparer.OrdinalIgnoreCase.Equals( this.buildClient.ProcessorArchitecture, processArchitecture.ToString() ) )
                {
                    dotnetCliCommand = Constants.DotNetCliExecutable;
                    runtimeIdentifier = targetRuntimeIdentifier;
                }
                else if ( StringComparer.OrdinalIgnoreCase.Equals( this.buildClient.ProcessorArchitecture, runtimeSdkArchitecture.ToString() ) )
                {
                    // Builds the path as the value of the Program Files environment variable
                    // chosen above, then "dotnet", then the executable name. This is only reached
                    // when the project targets the alternate architecture.
                    var alternateDotNetCli = Path.Combine(
                        this.GetEnvironmentVariable( programFilesEnvironmentVariable )!,
                        "dotnet",
                        Constants.DotNetCliExecutable );

                    // When the alternate installation is missing, the method logs an error, nulls
                    // both outputs and returns false, so later CLI calls through
                    // GetDotNetCliCommand will throw.
                    if ( this.FileExists( alternateDotNetCli ) )
                    {
                        this.buildClient.Logger.LogMessage(
                            $"Detected {runtimeSdkArchitecture} platform target when running under {processArchitecture} MSBuild, "
                            + $"PostSharp will use {runtimeSdkArchitecture} .NETCore located in {alternateDotNetCli}." );
                        dotnetCliCommand = alternateDotNetCli;
                        runtimeIdentifier = targetRuntimeIdentifierOnAlternateArchitecture;
                    }
                    else
                    {
                        this.buildClient.Logger.LogError( GetNonExistentRuntimePlatformMessage( Architecture.X64, Architecture.X86, alternateDotNetCli ) );
                        dotnetCliCommand = null;
                        runtimeIdentifier = null;
                        return false;
                    }
                }
                else
                {
                    // Reached when the target is neither the process architecture nor the
                    // alternate one, for example "arm64" from an x64 process.
                    throw new InvalidOperationException( "Targeting unsupported platform." );
                }
            }
            else
            {
                // Outside Windows the project's platform target is not consulted here. An "x86"
                // target there is rejected by EnsureProcessorArchitectureCompatible instead.
                dotnetCliCommand = Constants.DotNetCliExecutable;
                runtimeIdentifier = targetRuntimeIdentifier;
            }

            return true;
        }


        private static string GetNonExistentRuntimePlatformMessage( Architecture currentArchitecture, Architecture requiredArchitecture, string dotnetCliPath )
            => $"The build targets x64 platform, but PostSharp couldn't locate {requiredArchitecture} installation of .NET Core SDK and will execute on {currentArchitecture}. "
                + $"The file \"{dotnetCliPath}\" does not exist. The build may subsequently fail.";


        /// <summary>
        /// Both getters throw InvalidOperationException until EnsureRuntimePlatformCompatible has
        /// returned true on this instance.
        /// </summary>
        public virtual string GetDotNetCliCommand() => this.targetDotNetCoreCli ?? throw new InvalidOperationException();
        public virtual string GetRuntimeIdentifier() => this.targetRuntimeIdentifier ?? throw new InvalidOperationException();


        /// <summary>
        /// Prefers the SDK version reported by the build client. If that is empty or does not
        /// parse, it falls back to the output of "dotnet --version". It returns false when the CLI
        /// call fails or neither source yields a parsable version, leaving the output null.
        /// </summary>
        public bool GetNetCoreSdkVersion( out NuGetVersion netCoreSdkVersion, CancellationToken cancellationToken )
        {
            netCoreSdkVersion = null;

            if ( !string.IsNullOrEmpty( this.buildClient.NetCoreSdkVersion ) )
            {
                NuGetVersion.TryParse( this.buildClient.NetCoreSdkVersion, out netCoreSdkVersion );
            }

            if ( netCoreSdkVersion == null )
            {
                var commandOutput = string.Empty;

                // Runs through InvokeTool, so the runtime platform must already be initialized;
                // the CLI output is trusted only if the version parser accepts it.
                if ( !this.RunCliCommand( "--version", out commandOutput, cancellationToken ) )
                {
                    return false;
                }
                else
                {
                    NuGetVersion.TryParse( commandOutput, out netCoreSdkVersion );
                }
            }

            if ( netCoreSdkVersion == null )
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Returns false only for SDKs below the minimum. Pre-release SDKs and releases above the
        /// maximum tested major.minor only produce a warning and still return true.
        /// </summary>
        public bool EnsureSdkCompatible( NuGetVersion netCoreSdkVersion )
        {
            string GetVersionRangeMessage() => $"Supported SDK versions are {Constants.MinimumSupportedSdkVersion} to {Constants.MaximumSupportedSdkMinorVersion} (any revision).";
            
            
            // NuGet version ordering places a pre-release below its release, so a pre-release of
            // the minimum version itself is rejected here rather than warned about below.
            if ( netCoreSdkVersion < Constants.MinimumSupportedSdkVersion )
            {
                this.buildClient.Logger.LogError( $"Detected .NET Core SDK {netCoreSdkVersion.ToNormalizedString()}. This SDK version is not supported by this version of PostSharp. {GetVersionRangeMessage()}" );
                return false;
            }
            else if ( netCoreSdkVersion.IsPrerelease )
            {
                this.buildClient.Logger.LogWarning( $"Detected .NET Core SDK {netCoreSdkVersion.ToNormalizedString()}. This SDK is a pre-release version and is not supported by PostSharp. Using it may result in a build failure. {GetVersionRangeMessage()}" );
                return true;
            }
            else if ( netCoreSdkVersion.Major > Constants.MaximumSupportedSdkMinorVersion.Major
                      || ( netCoreSdkVersion.Major == Constants.MaximumSupportedSdkMinorVersion.Major
                           && netCoreSdkVersion.Minor > Constants.MaximumSupportedSdkMinorVersion.Minor ) )
            {
                // Only major and minor are compared. For example, with a maximum of 6.0, SDK
                // 6.0.999 passes silently while 6.1.100 or 7.0.100 gets this warning.
                this.buildClient.Logger.LogWarning( $"Detected .NET Core SDK {netCoreSdkVersion.ToNormalizedString()}. This SDK version was not tested on this version of PostSharp. Using it may result in a build failure. {GetVersionRangeMessage()}" );
                return true;
            }
            else
            {
                return true;
            }
        }


        /// <summary>
        /// Never fails the build; it always returns true. For each supported framework family with
        /// the same identifier as the target, a higher target version logs a warning. For example,
        /// if the latest supported .NETCoreApp were 6.0, net7.0 would warn.
        /// </summary>
        public bool EnsureTargetFrameworkCompatible( NuGetFramework targetFramework )
        {
            foreach ( var maximumSupportedFramework in Constants.MaximumSupportedFrameworks )
            {
                if ( maximumSupportedFramework.Framework == targetFramework.Framework && targetFramework.Version > maximumSupportedFramework.Version )
                {
                    this.buildClient.Logger.LogWarning( $"Target framework {targetFramework.GetShortFolderName()} is not supported by this version of PostSharp. The build may fail. The latest supported version of this framework is {maximumSupportedFramework.GetShortFolderName()}." );
                }
            }

            return true;
        }


        /// <summary>
        /// A directory given by the build client is returned as is, without checking that it
        /// exists. Otherwise the method lists installed SDKs through the CLI and looks up this
        /// exact version. It returns false when the version is not listed or its directory is gone.
        /// </summary>
        public bool GetNetCoreSdkDirectory( NuGetVersion netCoreSdkVersion, out string netCoreSdkDirectory, CancellationToken cancellationToken )
        {
            netCoreSdkDirectory = null;

            if ( !string.IsNullOrEmpty( this.buildClient.NetCoreSdkDirectory ) )
            {
                netCoreSdkDirectory = this.buildClient.NetCoreSdkDirectory;
                return true;
            }

            if ( !this.ReadInstalledSdkVersions( cancellationToken ) )
            {
                return false;
            }

            var sharedState = this.GetSharedState();

            // The lookup is by exact NuGet version, so an SDK version that is listed only under
            // another patch does not match.
            if ( !sharedState.InstalledSdkVersions.TryGetValue( netCoreSdkVersion, out var netCoreSdk ) )
            {
                this.buildClient.Logger.LogError( $"Could not detect .NET Core SDK directory for version {netCoreSdkVersion}." );
                return false;
            }

            netCoreSdkDirectory = netCoreSdk.Directory;

            // This directory was already checked when the list was read, but the list is cached
            // statically, so it may have been removed since.
            if ( !this.DirectoryExists( netCoreSdkDirectory ) )
            {
                this.buildClient.Logger.LogWarning( $"Detected .NET Core SDK directory for version {netCoreSdkVersion} does not exist: \"{netCoreSdkDirectory}\"" );
                return false;
            }

            return true;
        }


        /// <summary>
        /// Starts from "Microsoft.NETCore.App" and replaces it with the RuntimeFrameworkName
        /// metadata of each matching known framework reference in turn. The value from the last
        /// reference that carries one is kept, and it always returns true.
        /// </summary>
        public bool GetRuntimeFrameworkName( out string runtimeFrameworkName )
        {
            runtimeFrameworkName = "Microsoft.NETCore.App";

            if ( this.buildClient.FrameworkReferences != null )
            {
                foreach ( var frameworkReference in this.buildClient.FrameworkReferences )
                {
                    // Matches a known framework reference only when its Value equals the project's
                    // reference and its TargetFramework metadata equals the build's target
                    // framework; references for other target frameworks are ignored.
                    var knownFrameworkReference = this.buildClient.KnownFrameworkReferences.Where( x => x.Value == frameworkReference.Value && x.Metadata.ContainsKey( "TargetFramework" ) && x.Metadata["TargetFramework"] == this.buildClient.TargetFramework ).FirstOrDefault();
                    if ( knownFrameworkReference != null )
                    {
                        // A known reference without RuntimeFrameworkName metadata leaves the
                        // current name unchanged.
                        string foo = knownFrameworkReference.Metadata.ContainsKey( "RuntimeFrameworkName" ) ? knownFrameworkReference.Metadata["RuntimeFrameworkName"] : null;
                        if ( foo != null && foo != runtimeFrameworkName )
                        {
                            runtimeFrameworkName = foo;
                        }
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Chooses the runtime version and directory to run the tool on, plus the roll-forward kind
        /// that goes with it. A ToolsRuntimeVersion set by the user takes priority. Otherwise the
        /// choice is derived from the SDK: from the runtime named in the SDK's
        /// dotnet.runtimeconfig.json when readable, or else from the SDK's own major.minor. Every
        /// branch must end with a version present in the cached runtime list, whose directory is
        /// then returned.
        /// </summary>
        public bool GetRuntimeFrameworkVersion(
            NuGetVersion netCoreSdkVersion,
            string runtimeFrameworkName,
            out NuGetVersion runtimeFrameworkVersion,
            out string runtimeFrameworkDirectory,
            out NetCoreRollForwardKind? rollforwardBehavior,
            CancellationToken cancellationToken )
        {
            runtimeFrameworkVersion = null;
            runtimeFrameworkDirectory = null;
            rollforwardBehavior = null;

            this.buildClient.Logger.LogVerbose( $"Detecting a suitable {runtimeFrameworkName} runtime version to execute PostSharp." );

            // Fills the static runtime list with one "dotnet --list-runtimes" call; all selection
            // below works only on that cached list.
            if ( !this.ReadInstalledRuntimeVersions( cancellationToken ) )
            {
                return false;
            }

            if ( !string.IsNullOrEmpty( this.buildClient.ToolsRuntimeVersion ) )
            {
                // The user overrides the version choice.

                this.buildClient.Logger.LogMessage( "User runtime version override: {0}.", this.buildClient.ToolsRuntimeVersion );

                // An unparsable override is an error rather than a reason to fall back to
                // automatic selection.
                if ( !NuGetVersion.TryParse( this.buildClient.ToolsRuntimeVersion, out NuGetVersion userOverriddenVersion ) )
                {
                    this.buildClient.Logger.LogError( "Invalid value \"{0}\" of the ToolsRuntimeVersion property: Unable to parse.", this.buildClient.ToolsRuntimeVersion );
                    return false;
                }

                // Counts the dots the user typed. "6" gives 0 (match major only), "6.0" gives 1
                // (match major and minor), and "6.0.5" gives 2 (exact version). A value with a
                // pre-release label always goes to the exact branch.
                var components = this.buildClient.ToolsRuntimeVersion.Count( c => c == '.' );
                if ( components < 2 && string.IsNullOrEmpty( userOverriddenVersion.Release ) )
                {
                    // Only major and/or minor version is specified, and we need to select the appropriate patch.
                    // major.minor is allowed to be not installed.

                    // All versions must be installed.
                    var bestMatch = this.GetSharedState()
                        .InstalledRuntimeFrameworks
                        .Values
                        .Where( v => v.Name == runtimeFrameworkName )
                        .Where( v => !v.Version.IsPrerelease )
                        .Where( v => v.Version.Major == userOverriddenVersion.Major && ( components == 0 || v.Version.Minor == userOverriddenVersion.Minor ) )
                        .Where( v => v.Version >= Constants.MinimumSupportedRuntimeVersion )
                        .OrderByDescending( v => v.Order )
                        .FirstOrDefault()
                        .Version;

                    // The entries are structs, so when nothing matches, FirstOrDefault returns a
                    // default entry whose Version is null. That null is what this check catches.
                    // Otherwise the candidate listed last among stable, supported versions of the
                    // requested major (and minor) wins.
                    if ( bestMatch == null )
                    {
                        this.buildClient.Logger.LogError(
                            $"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: "
                            + $"No matching version equals or above {Constants.MinimumSupportedRuntimeVersion} is installed. Please install a compatible runtime and restart Visual Studio." );

                        return false;
                    }

                    runtimeFrameworkVersion = bestMatch;
                    // The chosen version is pinned with roll-forward disabled, because it was
                    // picked from what is actually installed.
                    rollforwardBehavior = NetCoreRollForwardKind.Disable;
                    this.buildClient.Logger.LogVerbose( "Selecting the highest available minor version: {0}.", runtimeFrameworkVersion );
                }
                else
                {
                    // Pre-release overrides skip the minimum-version check; they are only required
                    // to be installed.
                    if ( !string.IsNullOrEmpty( userOverriddenVersion.Release ) )
                    {
                        // The user selected a pre-release version. This version must be installed.
                        // We do not construct dotnet.runtimeconfig.json, so rollforward settings don't matter.

                        if ( !this.GetSharedState().InstalledRuntimeFrameworks.ContainsKey( (runtimeFrameworkName, userOverriddenVersion) ) )
                        {

                            // The key pairs the framework name with the version, so a pre-release
                            // installed only for another framework name does not count.
                            this.buildClient.Logger.LogError(
                                $"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: "
                                + $"No matching runtime version is installed. Please install the specified runtime version and restart Visual Studio." );

                            return false;
                        }

                        this.buildClient.Logger.LogVerbose( "Selecting the exact preview version: {0}.", userOverriddenVersion );
                        runtimeFrameworkVersion = userOverriddenVersion;
                        rollforwardBehavior = NetCoreRollForwardKind.Disable;
                    }
                    else
                    {
                        // An exact RTM version is specified.

                        if ( userOverriddenVersion < Constants.MinimumSupportedRuntimeVersion )
                        {
                            // Exact stable overrides must be at least the minimum supported
                            // runtime and must be installed under this framework name.
                            this.buildClient.Logger.LogError(
                                $"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: " +
                                $"PostSharp supports only version {Constants.MinimumSupportedRuntimeVersion} or above." );

                            return false;
                        }


                        if ( !this.GetSharedState().InstalledRuntimeFrameworks.ContainsKey( (runtimeFrameworkName, userOverriddenVersion) ) )
                        {
                            this.buildClient.Logger.LogError(
                                $"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: "
                                + $"The specified runtime version is not installed. Please install the runtime, then restart Visual Studio." );

                            return false;
                        }

                        this.buildClient.Logger.LogVerbose( "Selecting the exact version: {0}.", userOverriddenVersion );
                        runtimeFrameworkVersion = userOverriddenVersion;
                        rollforwardBehavior = NetCoreRollForwardKind.Disable;
                    }
                }
            }
            else
            {
                // https://learn.microsoft.com/en-us/dotnet/core/versions

                NuGetVersion sdkRuntimeVersion = null;

                // The local function at the end reads the SDK's runtime config file. It may run
                // "dotnet --list-sdks" through GetNetCoreSdkDirectory, and it returns null on any
                // failure.
                sdkRuntimeVersion = TryGetSdkRuntimeVersion();

                if ( sdkRuntimeVersion != null )
                {
                    // With a stable SDK, the runtime must share the SDK runtime's major and minor
                    // and have an equal or higher patch.
                    if ( !netCoreSdkVersion.IsPrerelease )
                    {
                        // SDK is RTM, so the runtime version should in the best case be exactly the same,
                        // but typically it is a bit lower, because we have LTS and STS channels. We need to detect the maximum supported version.
                        // We also allow roll-forward to a higher patch.

                        this.buildClient.Logger.LogDiagnosticMessage( $"Searching for latest runtime patch compatible with SDK {netCoreSdkVersion}. Minimum runtime version is {sdkRuntimeVersion}." );

                        // For example, if the SDK names runtime 6.0.9 and 6.0.8 and 6.0.12 are
                        // installed, 6.0.8 is filtered out and 6.0.12 is chosen. Among several
                        // qualifying versions, the one listed last by the CLI wins.
                        var bestMatch = this
                            .GetSharedState()
                            .InstalledRuntimeFrameworks
                            .Values
                            .Where( v => v.Name == runtimeFrameworkName )
                            .OrderByDescending( v => v.Order )
                            .Select( v => v.Version )
                            .Where( v => !v.IsPrerelease )
                            .Where(
                                v => v.Major == sdkRuntimeVersion.Major
                                && v.Minor == sdkRuntimeVersion.Minor
                                && v.Patch >= sdkRuntimeVersion.Patch )
                            .FirstOrDefault();

                        // Roll-forward is set to Minor for this automatic choice, unlike the
                        // pinned user override.
                        if ( bestMatch != null )
                        {
                            runtimeFrameworkVersion = bestMatch;
                            this.buildClient.Logger.LogDiagnosticMessage( "Detected SDK runtime version's latest patch: {0}.", runtimeFrameworkVersion );
                            rollforwardBehavior = NetCoreRollForwardKind.Minor;
                        }
                        else
                        {
                            this.buildClient.Logger.LogError( $"Could not find any runtime compatible with SDK {netCoreSdkVersion}." );
                            return false;
                        }
                    }
                    else
                    {
                        // SDK is a preview, so the runtime should be exactly the preview value, if the preview is installed.

                        this.buildClient.Logger.LogDiagnosticMessage( $"Searching for preview runtime version compatible with SDK {netCoreSdkVersion}. Required version is {sdkRuntimeVersion}." );

                        // A preview SDK needs the exact preview runtime it names; no other patch
                        // or preview is accepted.
                        if ( this.GetSharedState().InstalledRuntimeFrameworks.ContainsKey( (runtimeFrameworkName, sdkRuntimeVersion) ) )
                        {
                            runtimeFrameworkVersion = sdkRuntimeVersion;
                            this.buildClient.Logger.LogDiagnosticMessage( "Detected preview SDK exact runtime version: {0}.", runtimeFrameworkVersion );
                            rollforwardBehavior = NetCoreRollForwardKind.Disable;
                        }
                        else
                        {
                            this.buildClient.Logger.LogError( $"Could not find exact preview runtime compatible with SDK {netCoreSdkVersion}." );
                            return false;
                        }
                    }
                }
                else if ( !netCoreSdkVersion.IsPrerelease )
                {
                    // SDK is RTM, but we don't know the runtime version.
                    // We will use the highest RTM minor version >= sdk major.minor.

                    var bestMatch = this
                        .GetSharedState()
                        .InstalledRuntimeFrameworks
                        .Values
                        .Where( v => v.Name == runtimeFrameworkName )
                        .OrderByDescending( v => v.Order )
                        .Select( v => v.Version )
                        .Where( v => !v.IsPrerelease )
                        .Where(
                            v => v.Major == netCoreSdkVersion.Major
                            && v.Minor >= netCoreSdkVersion.Minor )
                        .FirstOrDefault();

                    // Without a known SDK runtime, a stable SDK accepts any stable runtime with
                    // the same major and an equal or higher minor. For example, SDK 6.0.100
                    // accepts 6.0.x or 6.1.x but not 7.0.x. The last-listed match wins, and no
                    // minimum-runtime filter is applied here.
                    if ( bestMatch != null )
                    {
                        runtimeFrameworkVersion = bestMatch;
                        this.buildClient.Logger.LogDiagnosticMessage( "Detected SDK runtime version's latest patch: {0}.", runtimeFrameworkVersion );
                        rollforwardBehavior = NetCoreRollForwardKind.Minor;
                    }
                    else
                    {
                        this.buildClient.Logger.LogError( $"Could not find any runtime compatible with SDK {netCoreSdkVersion}." );
                        return false;
                    }
                }
                else
                {
                    // SDK is a preview, and we should not use the RTM runtime. Let's select the highest preview runtime.
                    // For SDKs 7.0.100-preview.x, this would result in the selection of 7.0.x.

                    var bestMatch = this
                        .GetSharedState()
                        .InstalledRuntimeFrameworks
                        .Values
                        .Where( v => v.Name == runtimeFrameworkName )
                        .OrderByDescending( v => v.Order )
                        .Select( v => v.Version )
                        .Where( v => v.IsPrerelease )
                        .Where( v => v.Major == netCoreSdkVersion.Major && v.Minor == netCoreSdkVersion.Minor )
                        .FirstOrDefault();

                    // Only pre-release runtimes with exactly the SDK's major and minor are
                    // considered. For example, SDK 7.0.100-preview.5 can pick a 7.0.0 preview
                    // runtime but never the released 7.0.0.
                    if ( bestMatch != null )
                    {
                        runtimeFrameworkVersion = bestMatch;
                        this.buildClient.Logger.LogDiagnosticMessage( "Detected SDK runtime version's latest preview: {0}.", bestMatch );
                        rollforwardBehavior = NetCoreRollForwardKind.Minor;
                    }
                    else
                    {
                        this.buildClient.Logger.LogError( $"Could detect preview runtime compatible with SDK {netCoreSdkVersion}." );
                        return false;
                    }
                }
            }


            // A final guard so that no branch can reach the directory lookup with a null version.
            if ( runtimeFrameworkVersion == null )
            {
                this.buildClient.Logger.LogError( $"Could not detect runtime for sdk {netCoreSdkVersion}." );
                return false;
            }

            // Every branch chose a version from this same dictionary, or checked that it is there,
            // so this lookup turns the chosen (name, version) pair into its directory.
            if ( !this.GetSharedState().InstalledRuntimeFrameworks.TryGetValue( (runtimeFrameworkName, runtimeFrameworkVersion), out var netCoreRuntimeFramework ) )
            {
                this.buildClient.Logger.LogError( $"Could not detect directory for selected runtime version {runtimeFrameworkVersion}." );
                return false;
            }

            this.buildClient.Logger.LogDiagnosticMessage( $"Using runtime version {runtimeFrameworkVersion} in directory {netCoreRuntimeFramework.Directory}. Rollforward behavior: {rollforwardBehavior}" );
            // The roll-forward kind is returned alongside the version. Which one applies depends
            // on the branch taken: Disable for overrides and exact previews, Minor otherwise.
            runtimeFrameworkDirectory = netCoreRuntimeFramework.Directory;
            return true;


            
            // Gets the runtime version embedded in the SDK. Returns null is the version cannot be determined
            // (dotnet.runtimeconfig.json does no exist or its formatting has changed).
            NuGetVersion TryGetSdkRuntimeVersion()
            {
                // Reuses GetNetCoreSdkDirectory, so a directory set by the build client is used
                // directly, while an empty one triggers the SDK listing.
                if ( this.GetNetCoreSdkDirectory( netCoreSdkVersion, out var netCoreSdkDirectory, cancellationToken ) )
                {
                    var sdkRuntimeConfigFile = Path.Combine( netCoreSdkDirectory, "dotnet.runtimeconfig.json" );

                    if ( this.FileExists( sdkRuntimeConfigFile ) )
                    {
                        // A malformed JSON file makes JToken.Parse throw, and nothing here catches
                        // it, so the exception leaves GetRuntimeFrameworkVersion.
                        var json = Newtonsoft.Json.Linq.JToken.Parse( this.FileReadAllText( sdkRuntimeConfigFile ) );

                        // The null-conditional chain turns any missing level of
                        // runtimeOptions.framework into null instead of throwing.
                        var sdkRuntimeFrameworkName = json?["runtimeOptions"]?["framework"]?["name"]?.Value<string>();
                        var sdkRuntimeFrameworkVersion = json?["runtimeOptions"]?["framework"]?["version"]?.Value<string>();
                        
                        this.buildClient.Logger.LogDiagnosticMessage( "SDK runtime framework string: {0}.", sdkRuntimeFrameworkName );
                        this.buildClient.Logger.LogDiagnosticMessage( "SDK runtime version string: {0}.", sdkRuntimeFrameworkVersion );
                        
                        // A version is returned only when the file names the base
                        // Microsoft.NETCore.App framework and its version parses; anything else
                        // yields null, which selects the SDK-version fallback branches.
                        if ( sdkRuntimeFrameworkName == "Microsoft.NETCore.App" && sdkRuntimeFrameworkVersion != null && NuGetVersion.TryParse( sdkRuntimeFrameworkVersion, out var sdkVersion ) )
                        {
                            return sdkVersion;
                        }
                    }
                    else
                    {
                        this.buildClient.Logger.LogDiagnosticMessage( "SDK runtimeconfig.json does not exist: " + sdkRuntimeConfigFile );
                    }
                }
                else
                {
                    this.buildClient.Logger.LogDiagnosticMessage( "Failed to determine SDK directory." );
                }

                return null;
            }
        }


        /// <summary>
        /// Runs the dotnet executable chosen by InitializeRuntimePlatform, so it throws if that
        /// step has not succeeded. It passes the .NET host tracing switch set to "0" as an extra
        /// name/value pair. The cancellation token is accepted but not forwarded.
        /// </summary>
        protected virtual bool InvokeTool( string command, out int exitCode, out string commandOutput, CancellationToken cancellationToken )
        {
            return ToolInvocationHelper.InvokeTool(
                this.buildClient.Logger,
                this.GetDotNetCliCommand(),
                command,
                null,
                out exitCode,
                out commandOutput,
                ("COREHOST_TRACE", "0") );
        }


        /// <summary>
        /// One static instance holds the SDK and runtime lists, so once loaded they are reused for
        /// the life of the process by every resolver that does not override GetSharedState.
        /// </summary>
        private static readonly SharedState sharedState = new SharedState();


        /// <summary>
        /// Caches the parsed CLI listings. The result flags are only ever set to true, so a failed
        /// or never-attempted read leaves them null and the next call runs the CLI again.
        /// </summary>
        protected class SharedState
        {
            public bool? InstalledRuntimeVersionsResult { get; set; }

            public bool? InstalledSdkVersionsResult { get; set; }

            /// <summary>
            /// Keyed by framework name and version together, because the same version number can be
            /// installed for several frameworks.
            /// </summary>
            public Dictionary<(string Name, NuGetVersion Version), NetCoreRuntimeFrameworkInfo> InstalledRuntimeFrameworks { get; } = new Dictionary<(string Name, NuGetVersion Version), NetCoreRuntimeFrameworkInfo>();

            public Dictionary<NuGetVersion, NetCoreSdkVersionInfo> InstalledSdkVersions { get; } = new Dictionary<NuGetVersion, NetCoreSdkVersionInfo>();
        }


        /// <summary>
        /// Virtual so a subclass can supply its own state instead of the process-wide cache.
        /// </summary>
        protected virtual SharedState GetSharedState()
        {
            return sharedState;
        }

        /// <summary>
        /// File-system access in this class goes through these virtual members so an override can
        /// simulate installed directories and files.
        /// </summary>
        public virtual bool DirectoryExists( string path ) => Directory.Exists( path );
        public virtual bool FileExists( string path ) => File.Exists( path );
        public virtual string FileReadAllText( string path ) => File.ReadAllText( path );

        protected struct NetCoreSdkVersionInfo
        {
            public readonly NuGetVersion Version;
            public readonly string Directory;
            /// <summary>
            /// Position of the entry among those accepted from one CLI listing, counting from 0.
            /// Selection sorts on it in descending order to prefer the entry listed last.
            /// </summary>
            public readonly int Order;


            public NetCoreSdkVersionInfo( NuGetVersion version, string directory, int order )
            {
                this.Version = version;
                this.Directory = directory;
                this.Order = order;
            }
        }


        /// <summary>
        /// One installed runtime from "dotnet --list-runtimes"; Directory is the listed parent
        /// folder combined with the version.
        /// </summary>
        public readonly struct NetCoreRuntimeFrameworkInfo
        {
            public readonly string Name;
            public readonly NuGetVersion Version;
            public readonly string Directory;
            public readonly int Order;


            public NetCoreRuntimeFrameworkInfo( string name, NuGetVersion version, string directory, int order )
            {
                this.Name = name;
                this.Version = version;
                this.Directory = directory;
                this.Order = order;
            }
        }


        /// <summary>
        /// Runs a dotnet CLI argument and returns false, after logging an error, when the tool
        /// fails or prints nothing but whitespace. Output that succeeded is handed back for the
        /// caller to parse.
        /// </summary>
        private bool RunCliCommand( string command, out string commandOutput, CancellationToken cancellationToken )
        {
            commandOutput = null;

            try
            {
                if ( !this.InvokeTool( command, out var exitCode, out commandOutput, cancellationToken ) )
                {
                    // Exit code 1 is treated as the CLI not recognising the argument, and the
                    // message points at installing a newer SDK.
                    if ( exitCode == 1 )
                    {
                        // Argument not found.
                        this.buildClient.Logger.LogError( $"The version of dotnet.exe installed on your computer does not support the {{0}} argument. Please install .NET Core SDK {Constants.MinimumSupportedSdkVersion} or later.", "--list-runtimes" );
                        return false;
                    }
                    else
                    {
                        this.buildClient.Logger.LogError( "Invocation of \"{0} {1}\" failed with exit code {2}. Tool output:\n{3}", this.GetDotNetCliCommand(), command, exitCode, commandOutput );
                        return false;
                    }
                }
            }
            catch ( Win32Exception e ) when ( e.ErrorCode == -2147467259 )
            {
                // Raised when the process cannot be started, which is reported as a missing SDK or
                // a PATH that does not contain it.
                this.buildClient.Logger.LogError( $".NET Core SDK is not installed on your computer or the current value of PATH environment values does not contain .NET Core SDK directory. Please install .NET Core SDK {Constants.MinimumSupportedSdkVersion} or later." );
                return false;
            }

            // A successful run with empty or whitespace-only output is still a failure, since
            // callers have nothing to parse.
            if ( string.IsNullOrWhiteSpace( commandOutput ) )
            {
                this.buildClient.Logger.LogError( "\"{0} {1}\" did not return any output.", this.GetDotNetCliCommand(), command );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads "dotnet --list-sdks" into the shared cache at most once successfully. Lines that
        /// do not parse are skipped with a warning. Entries whose directory is missing, and repeats
        /// of a version already cached, are dropped without consuming an order number.
        /// </summary>
        private bool ReadInstalledSdkVersions( CancellationToken cancellationToken )
        {
            var sharedState = this.GetSharedState();

            if ( sharedState.InstalledSdkVersionsResult.GetValueOrDefault() )
            {
                this.buildClient.Logger.LogVerbose( "List of installed .NET Core SDKs is already loaded." );
                return true;
            }

            this.buildClient.Logger.LogVerbose( "Getting list of installed .NET Core runtimes." );

            // A CLI failure returns false without setting the result flag, so a later call tries
            // again.
            if ( !this.RunCliCommand( "--list-sdks", out string commandOutput, cancellationToken ) )
            {
                return false;
            }

            // For example, "6.0.400 [/usr/share/dotnet/sdk]" gives version "6.0.400" and directory
            // "/usr/share/dotnet/sdk". The match is not anchored, so a trailing '\r' left by
            // splitting on '\n' does not matter.
            var regex = new System.Text.RegularExpressions.Regex( @"\s*(?<version>[^ ]*) \[(?<directory>[^\]]*)\]\s*" );

            var order = 0;
            foreach ( var line in commandOutput.Split( '\n' ) )
            {
                if ( !string.IsNullOrWhiteSpace( line ) )
                {
                    var match = regex.Match( line );
                    if ( !match.Success )
                    {
                        this.buildClient.Logger.LogWarning( $"Cannot parse the output of 'dotnet --list-sdks': invalid line: {{0}}", line );
                        continue;
                    }

                    var version = match.Groups["version"].Value;
                    var parentDirectory = match.Groups["directory"].Value;

                    this.buildClient.Logger.LogDiagnosticMessage( $"Detected sdk version {version} under \"{parentDirectory}\"." );

                    // Finalize the directory.
                    var nugetVersion = NuGetVersion.Parse( version );
                    // The listing shows the parent folder, and each SDK lives in a subfolder named
                    // after its version, giving, for example, "/usr/share/dotnet/sdk/6.0.400".
                    var directory = Path.Combine( parentDirectory, nugetVersion.ToString() );

                    // NuGetVersion.Parse above throws on a version string it cannot read; only a
                    // missing directory or a duplicate is skipped quietly.
                    if ( this.DirectoryExists( directory ) && !sharedState.InstalledSdkVersions.TryGetValue( nugetVersion, out _ ) )
                    {
                        sharedState.InstalledSdkVersions.Add( nugetVersion, new NetCoreSdkVersionInfo( nugetVersion, directory, order++ ) );
                    }
                }
            }

            // Marks the cache as loaded only after the whole output was processed, even if some
            // lines were skipped.
            sharedState.InstalledSdkVersionsResult = true;

            return true;
        }


        /// <summary>
        /// Same pattern as ReadInstalledSdkVersions, but for "dotnet --list-runtimes", whose lines
        /// start with the framework name.
        /// </summary>
        private bool ReadInstalledRuntimeVersions( CancellationToken cancellationToken )
        {
            var sharedState = this.GetSharedState();

            if ( sharedState.InstalledRuntimeVersionsResult.GetValueOrDefault() )
            {
                this.buildClient.Logger.LogVerbose( "List of installed .NET Core runtimes is already loaded." );
                return true;
            }

            this.buildClient.Logger.LogVerbose( "Getting list of installed .NET Core runtimes." );

            // "dotnet --list-runtimes" returns list of the installed runtimes (as opposed to runtimes referenced by a particular build, e.g. by executing "dotnet --info").
            if ( !this.RunCliCommand( "--list-runtimes", out string commandOutput, cancellationToken ) )
            {
                return false;
            }

            // For example, "Microsoft.NETCore.App 6.0.12
            // [/usr/share/dotnet/shared/Microsoft.NETCore.App]" gives name, version and parent
            // directory. These are combined below into ".../Microsoft.NETCore.App/6.0.12".
            var regex = new System.Text.RegularExpressions.Regex( @"\s*(?<name>[^ ]*) (?<version>[^ ]*) \[(?<directory>[^\]]*)\]\s*" );

            var order = 0;
            foreach ( var line in commandOutput.Split( '\n' ) )
            {
                if ( !string.IsNullOrWhiteSpace( line ) )
                {
                    var match = regex.Match( line );
                    if ( !match.Success )
                    {
                        this.buildClient.Logger.LogWarning( $"Cannot parse the output of 'dotnet --list-runtimes': invalid line: {{0}}", line );
                        continue;
                    }

                    var name = match.Groups["name"].Value;
                    var version = match.Groups["version"].Value;
                    var parentDirectory = match.Groups["directory"].Value;

                    this.buildClient.Logger.LogDiagnosticMessage( $"Detected {name} runtime version {version} under \"{parentDirectory}\"." );

                    // Finalize the directory.
                    var nugetVersion = NuGetVersion.Parse( version );
                    var directory = Path.Combine( parentDirectory, nugetVersion.ToString() );

                    // Keeps the first entry for each (name, version) pair and ignores entries
                    // whose directory is missing, so every cached runtime pointed to an existing
                    // folder when it was read.
                    if ( this.DirectoryExists( directory ) && !sharedState.InstalledRuntimeFrameworks.TryGetValue( (name, nugetVersion), out _ ) )
                    {
                        sharedState.InstalledRuntimeFrameworks.Add( (name, nugetVersion), new NetCoreRuntimeFrameworkInfo( name, nugetVersion, directory, order++ ) );
                    }
                }
            }

            // From here on, GetRuntimeFrameworkVersion answers from the cache without running the
            // CLI again.
            sharedState.InstalledRuntimeVersionsResult = true;

            return true;
        }
    }
}
