/*
 * Works out which dotnet command-line executable, runtime identifier, .NET Core SDK and shared
 * runtime frameworks a build should use to run PostSharp, reading settings from an IBuildClient
 * and logging through its Logger. EnsureRuntimePlatformCompatible must run first: it stores the
 * CLI path and runtime identifier that GetDotNetCliCommand and GetRuntimeIdentifier return, and
 * every CLI call needs that path. The SDK version comes from a build property or `dotnet
 * --version`, and the SDK directory from a property or `dotnet --list-sdks`. Runtime selection
 * parses `dotnet --list-runtimes` and then filters by name, version and listing order. Both lists
 * go into one static SharedState, so every instance in the process reuses the first successful
 * parse.
 */
using Microsoft.Build.Framework;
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

namespace PostSharp.MSBuild.NetCore
{
    /// <summary>
    /// Most methods report failure by returning false after logging an error, and set their out
    /// values to null or default in that case; a few platform cases throw InvalidOperationException
    /// instead.
    /// </summary>
    internal class NetCoreResolver
    {
        /// <summary>
        /// Source of every project setting read here (architecture, SDK version and directory,
        /// framework references, runtime override) and of the logger that receives all diagnostics.
        /// </summary>
        private readonly IBuildClient buildClient;

        public NetCoreResolver( IBuildClient buildClient )
        {
            this.buildClient = buildClient;
        }


        /// <summary>
        /// The environment probes below are virtual, so a subclass can supply fixed answers in
        /// place of the real process and OS values.
        /// </summary>
        public virtual Architecture GetProcessArchitecture()
        {
            return RuntimeInformation.ProcessArchitecture;
        }

        public virtual bool IsOSPlatform( OSPlatform platform )
        {
            return RuntimeInformation.IsOSPlatform( platform );
        }

        public virtual bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        public virtual string GetEnvironmentVariable( string variable )
        {
            return Environment.GetEnvironmentVariable( variable );
        }

        /// <summary>
        /// Accepts an empty or "anycpu" target on any OS, "x86" only on Windows, and "x64" only on
        /// a 64-bit OS; any other value is rejected with an error. Names are compared
        /// case-insensitively, so "X64" and "x64" behave the same.
        /// </summary>
        public bool EnsureProcessorArchitectureCompatible()
        {
            if ( string.IsNullOrEmpty( this.buildClient.ProcessorArchitecture ) || this.buildClient.ProcessorArchitecture.Equals( "anycpu", StringComparison.OrdinalIgnoreCase ) )
            {
                return true;
            }

            if ( this.buildClient.ProcessorArchitecture.Equals( "x86", StringComparison.OrdinalIgnoreCase ) )
            {
                if ( this.IsOSPlatform( OSPlatform.Windows ) )
                {
                    return true;
                }
                else
                {
                    this.buildClient.Logger.LogError( "This version of PostSharp does not support building projects with \"x86\" platform target on Linux/macOS." );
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
                    this.buildClient.Logger.LogError( "This version of PostSharp does not support building projects with \"x64\" platform target on 32-bit operating systems." );
                    return false;
                }
            }
            else
            {
                this.buildClient.Logger.LogError( "This version of PostSharp does not support building projects with \"" + this.buildClient.ProcessorArchitecture + "\" platform target." );
                return false;
            }
        }

        /// <summary>
        /// Must run before GetDotNetCliCommand, GetRuntimeIdentifier or any method that invokes the
        /// CLI, because it is what fills the two fields those methods read. It can throw
        /// InvalidOperationException for unsupported OS or processor combinations.
        /// </summary>
        public bool EnsureRuntimePlatformCompatible()
        {
            return this.InitializeRuntimePlatform( out this.targetDotNetCoreCli, out this.targetRuntimeIdentifier );
        }

        /// <summary>
        /// Both fields stay null until EnsureRuntimePlatformCompatible succeeds; the getters throw
        /// while they are null.
        /// </summary>
        private string targetDotNetCoreCli;
        private string targetRuntimeIdentifier;

        /// <summary>
        /// Chooses the dotnet executable and runtime identifier. Outside Windows it always returns
        /// the default executable name and the derived identifier. On Windows it also allows the
        /// other of x86/x64 by looking for a second dotnet installation under the matching Program
        /// Files folder.
        /// </summary>
        internal bool InitializeRuntimePlatform( out string dotnetCliCommand, out string runtimeIdentifier )
        {
            var currentProcessArchitecture = this.GetProcessArchitecture();
            var runtimePlatform = this.buildClient.NetCoreSdkRuntimeIdentifier;

            // With no SDK-provided identifier, one is built from the OS and the process
            // architecture, e.g. a 64-bit process on Linux gives "linux-x64" (Architecture.X64
            // lowercased).
            if ( string.IsNullOrEmpty( runtimePlatform ) )
            {
                if ( this.IsOSPlatform( OSPlatform.Windows ) )
                {
                    runtimePlatform = "win-" + currentProcessArchitecture.ToString().ToLowerInvariant();
                }
                else if ( this.IsOSPlatform( OSPlatform.Linux ) )
                {
                    runtimePlatform = "linux-" + currentProcessArchitecture.ToString().ToLowerInvariant();
                }
                else if ( this.IsOSPlatform( OSPlatform.OSX ) )
                {
                    runtimePlatform = "osx-" + currentProcessArchitecture.ToString().ToLowerInvariant();
                }
                else
                {
                    throw new InvalidOperationException( "Unsupported operating system." );
                }
            }

            // The alternate architecture is the one a build may target while MSBuild runs as the
            // other one; only X86 and X64 processes are handled, and anything else throws.
            if ( this.IsOSPlatform( OSPlatform.Windows ) )
            {
                Architecture alternateProcessArchitecture;
                string alternateProgramFilesEnvVar;
                string alternateRuntimePlatform;
                if ( currentProcessArchitecture == Architecture.X86 )
                {
                    alternateProcessArchitecture = Architecture.X64;
                    alternateProgramFilesEnvVar = "PROGRAMW6432";
                    // Split('-')[0] keeps only the OS prefix of the identifier, so "win-x86"
                    // becomes "win-x64".
                    alternateRuntimePlatform = runtimePlatform.Split( '-' )[0] + "-x64";
                }
                else if ( currentProcessArchitecture == Architecture.X64 )
                {
                    if ( Is64BitOperatingSystem() )
                    {
                        alternateProcessArchitecture = Architecture.X86;
                        alternateProgramFilesEnvVar = "PROGRAMFILES(X86)";
                        alternateRuntimePlatform = runtimePlatform.Split( '-' )[0] + "-x86";
                    }
                    else
                    {
                        throw new InvalidOperationException( "Targeting x64 on 32bit OS." );
                    }
                }
                else
                {
                    throw new InvalidOperationException( "Running on unsupported processor architecture." );
                }

                // An empty, "anycpu" or same-as-process target uses the dotnet found by name.
                // Architecture.ToString() yields "X86"/"X64", which matches the project's
                // "x86"/"x64" because the comparison ignores case.
                if ( string.IsNullOrEmpty( this.buildClient.ProcessorArchitecture ) || 
                    StringComparer.OrdinalIgnoreCase.Equals( this.buildClient.ProcessorArchitecture, "anycpu" ) || 
                    StringComparer.OrdinalIgnoreCase.Equals( this.buildClient.ProcessorArchitecture, currentProcessArchitecture.ToString() ) )
                {
                    dotnetCliCommand = NetCoreConstants.DotNetCliExecutable;
                    runtimeIdentifier = runtimePlatform;
                    return true;
                }
                else if ( StringComparer.OrdinalIgnoreCase.Equals( this.buildClient.ProcessorArchitecture, alternateProcessArchitecture.ToString() ) )
                {
                    var possibleCliPath = Path.Combine( GetEnvironmentVariable( alternateProgramFilesEnvVar ), "dotnet", NetCoreConstants.DotNetCliExecutable );
                    if ( FileExists( possibleCliPath ) )
                    {
                        this.buildClient.Logger.LogMessage( $"Detected {alternateProcessArchitecture} platform target when running under {currentProcessArchitecture} MSBuild, " +
                            $"PostSharp will use {alternateProcessArchitecture} .NETCore located in {possibleCliPath}." );
                        dotnetCliCommand = possibleCliPath;
                        runtimeIdentifier = alternateRuntimePlatform;
                        return true;
                    }
                    else
                    {
                        this.buildClient.Logger.LogError( GetNonExistentRuntimePlatformMessage( Architecture.X64, Architecture.X86, possibleCliPath ) );
                        dotnetCliCommand = null;
                        runtimeIdentifier = null;
                        return false;
                    }
                }
                else
                {
                    // Reached when the project targets an architecture that is neither the process
                    // one nor its alternate, e.g. "arm64" on Windows.
                    throw new InvalidOperationException( "Targeting unsupported platform." );
                }
            }
            else
            {
                dotnetCliCommand = NetCoreConstants.DotNetCliExecutable;
                runtimeIdentifier = runtimePlatform;
                return true;
            }
        }

        /// <summary>
        /// Builds the error text logged when the alternate-architecture dotnet executable is not
        /// present at the expected path.
        /// </summary>
        private static string GetNonExistentRuntimePlatformMessage( Architecture currentArchitecture, Architecture requiredArchitecture, string dotnetCliPath )
        {
            return $"The build targets x64 platform, but PostSharp couldn't locate {requiredArchitecture} installation of .NET Core SDK and will execute on {currentArchitecture}. " +
                $"The file \"{dotnetCliPath}\" does not exist. The build may subsequently fail.";
        }

        /// <summary>
        /// Returns the path or command name picked by InitializeRuntimePlatform, and throws if
        /// EnsureRuntimePlatformCompatible has not yet succeeded.
        /// </summary>
        public virtual string GetDotNetCliCommand()
        {
            return this.targetDotNetCoreCli ?? throw new InvalidOperationException();
        }

        /// <summary>
        /// Returns false with a default value for an empty array; whenever the array has entries,
        /// the outcome is its first element.
        /// </summary>
        public  bool GetPrimaryBuildRuntime( RuntimeFramework[] frameworks, out RuntimeFramework primaryRuntime )
        {
            if ( frameworks.Where( x => StringComparer.OrdinalIgnoreCase.Equals( x.Name == "Microsoft.NETCore.App" ) ).ToArray().Length == 0 )
            {
                if ( frameworks.Length > 0 )
                {
                    primaryRuntime = frameworks.FirstOrDefault();
                    return true;
                }
                else
                {
                    primaryRuntime = default;
                    return false;
                }
            }

            primaryRuntime = frameworks[0];
            return true;
        }

        /// <summary>
        /// Same contract as GetDotNetCliCommand: only valid after EnsureRuntimePlatformCompatible
        /// has succeeded.
        /// </summary>
        public virtual string GetRuntimeIdentifier()
        {
            return this.targetRuntimeIdentifier ?? throw new InvalidOperationException();
        }

        /// <summary>
        /// Tries the SDK version the build supplies first, then falls back to running `dotnet
        /// --version` and parsing its output. Returns false when the CLI call fails or neither
        /// source parses as a NuGetVersion.
        /// </summary>
        public bool GetNetCoreSdkVersion( out NuGetVersion netCoreSdkVersion, CancellationToken cancellationToken )
        {
            netCoreSdkVersion = null;

            if ( !string.IsNullOrEmpty( this.buildClient.NetCoreSdkVersion ) )
            {
                // Executed at build time.
                NuGetVersion.TryParse( this.buildClient.NetCoreSdkVersion, out netCoreSdkVersion );
            }

            // Both a missing property and an unparsable one leave the version null, so either case
            // falls through to the CLI query.
            if ( (SemanticVersion) netCoreSdkVersion == null )
            {
                // Executed at design time.
                if ( !this.RunCliCommand( "--version", out var commandOutput, cancellationToken ) )
                {
                    return false;
                }

                NuGetVersion.TryParse( commandOutput, out netCoreSdkVersion );
            }

            if ( (SemanticVersion) netCoreSdkVersion == null )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only an SDK older than the minimum fails. A prerelease SDK or one newer than the maximum
        /// major.minor still returns true with a warning. Example with a maximum of 3.1: 3.1.400
        /// passes silently, while 3.2.100 and 4.0.100 warn.
        /// </summary>
        public bool EnsureSdkCompatible( NuGetVersion netCoreSdkVersion )
        {
            string GetVersionRangeMessage()
            {
                return $"Supported SDK versions are {NetCoreConstants.MinimumSupportedSdkVersion} to {NetCoreConstants.MaximumSupportedSdkMinorVersion} (any revision).";
            }

            if ( (SemanticVersion) netCoreSdkVersion < NetCoreConstants.MinimumSupportedSdkVersion )
            {
                this.buildClient.Logger.LogError( "Detected .NET Core SDK " + netCoreSdkVersion.ToNormalizedString() + ". This SDK version is not supported by this version of PostSharp. " +
                    GetVersionRangeMessage() );
                return false;
            }

            // The prerelease check comes first, so a prerelease SDK above the maximum gets only
            // the prerelease warning.
            if ( netCoreSdkVersion.IsPrerelease )
            {
                this.buildClient.Logger.LogWarning( "Detected .NET Core SDK " + netCoreSdkVersion.ToNormalizedString() + ". This SDK is a pre-release version and is not supported by PostSharp. " +
                    "Using it may result in a build failure. " +
                    GetVersionRangeMessage() );
            }
            else if ( netCoreSdkVersion.Major > NetCoreConstants.MaximumSupportedSdkMinorVersion.Major ||
                ( netCoreSdkVersion.Major == NetCoreConstants.MaximumSupportedSdkMinorVersion.Major && netCoreSdkVersion.Minor > NetCoreConstants.MaximumSupportedSdkMinorVersion.Minor ) )
            {
                this.buildClient.Logger.LogWarning( "Detected .NET Core SDK " + netCoreSdkVersion.ToNormalizedString() + ". This SDK version was not tested on this version of PostSharp. " +
                    "Using it may result in a build failure. " +
                    GetVersionRangeMessage() );
            }

            return true;
        }

        /// <summary>
        /// Never fails: for each supported framework family whose identifier equals the target's, a
        /// target version above the latest supported one only produces a warning.
        /// </summary>
        public bool EnsureTargetFrameworkCompatible( NuGetFramework targetFramework )
        {
            foreach ( var maxFramework in NetCoreConstants.MaximumSupportedFrameworks )
            {
                if ( ( maxFramework.Framework == targetFramework.Framework ) && targetFramework.Version > maxFramework.Version )
                {
                    this.buildClient.Logger.LogWarning( "Target framework " + targetFramework.GetShortFolderName() +
                        " is not supported by this version of PostSharp. The build may fail. The latest supported version of this framework is " +
                        maxFramework.GetShortFolderName() + "." );
                }
            }

            return true;
        }

        /// <summary>
        /// A directory supplied by the build is returned as is, without checking that it exists.
        /// Otherwise the SDK list from `dotnet --list-sdks` is consulted, and the version must
        /// match an entry exactly.
        /// </summary>
        public bool GetNetCoreSdkDirectory( NuGetVersion netCoreSdkVersion, out string netCoreSdkDirectory, CancellationToken cancellationToken )
        {
            netCoreSdkDirectory = null;

            if ( !string.IsNullOrEmpty( this.buildClient.NetCoreSdkDirectory ) )
            {
                netCoreSdkDirectory = this.buildClient.NetCoreSdkDirectory;
                return true;
            }
            else
            {
                if ( !this.ReadInstalledSdkVersions( cancellationToken ) )
                {
                    return false;
                }

                if ( !this.GetSharedState().InstalledSdkVersions.TryGetValue( netCoreSdkVersion, out var cliSdkVersionInfo ) )
                {
                    this.buildClient.Logger.LogError( $"Could not detect .NET Core SDK directory for version {netCoreSdkVersion}." );
                    return false;
                }

                netCoreSdkDirectory = cliSdkVersionInfo.Directory;
                // The recorded directory was checked when the list was parsed, but it is checked
                // again here because the list is cached process-wide and may be stale.
                if ( !this.DirectoryExists( netCoreSdkDirectory ) )
                {
                    this.buildClient.Logger.LogWarning( $"Detected .NET Core SDK directory for version {netCoreSdkVersion} does not exist: \"{netCoreSdkDirectory}\"" );
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// Maps each project framework reference to the runtime framework name of the known
        /// framework reference with the same value and the build's target framework. A matching
        /// entry without RuntimeFrameworkName adds a null name.
        /// </summary>
        public bool GetRuntimeFrameworkNames( out string[] runtimeFrameworkNames )
        {
            if ( this.buildClient.FrameworkReferences != null )
            {
                var runtimeNames = new List<string>();
                foreach ( var frameworkReference in this.buildClient.FrameworkReferences )
                {
                    var knownRuntimePack = this.buildClient.KnownFrameworkReferences.Where( x => x.Value == frameworkReference.Value && 
                        x.Metadata.ContainsKey( "TargetFramework" ) &&
                        x.Metadata["TargetFramework"] == this.buildClient.TargetFramework ).FirstOrDefault();

                    if ( knownRuntimePack != null )
                    {
                        var runtimeName = knownRuntimePack.Metadata.ContainsKey( "RuntimeFrameworkName" ) ? knownRuntimePack.Metadata["RuntimeFrameworkName"] : null;
                        runtimeNames.Add( runtimeName );
                    }
                }

                // If none of the mapped names is Microsoft.NETCore.App, every other name is
                // dropped and only Microsoft.NETCore.App is returned. Example:
                // ["Microsoft.AspNetCore.App"] becomes ["Microsoft.NETCore.App"].
                if ( !runtimeNames.Where( x => StringComparer.OrdinalIgnoreCase.Equals( x, "Microsoft.NETCore.App" ) ).Any() )
                {
                    runtimeFrameworkNames = new[] { "Microsoft.NETCore.App" };
                    return true;
                }

                runtimeFrameworkNames = runtimeNames.ToArray();
                return true;
            }
            else
            {
                // Without framework references the base .NET Core runtime is the only framework
                // required.
                runtimeFrameworkNames = new[] { "Microsoft.NETCore.App" };
                return true;
            }
        }

        /// <summary>
        /// Resolves every name in order and stops at the first failure, returning false with
        /// runtimeFrameworks left null. The roll-forward kind comes from the first resolved
        /// framework unless Microsoft.NETCore.App is resolved, which then overrides it.
        /// </summary>
        public bool GetRuntimeFrameworkVersion(
            NuGetVersion netCoreSdkVersion, 
            string[] runtimeFrameworkNames,
            out RuntimeFramework[] runtimeFrameworks,
            out NetCoreRollForwardKind? rollForwardBehavior,
            CancellationToken cancellationToken )
        {
            var runtimeFrameworksList = new List<RuntimeFramework>();
            rollForwardBehavior = null;
            runtimeFrameworks = null;

            foreach ( var runtimeFrameworkName in runtimeFrameworkNames )
            {
                if ( this.GetRuntimeFrameworkVersion( netCoreSdkVersion, runtimeFrameworkName, out var runtimeFramework, out var rollForwardBehaviorKind, cancellationToken ) )
                {
                    runtimeFrameworksList.Add( runtimeFramework.Value );

                    // Example: for ["Microsoft.AspNetCore.App", "Microsoft.NETCore.App"] the first
                    // sets the value and the second overwrites it; an empty array returns true
                    // with an empty result and a null roll-forward kind.
                    if ( !rollForwardBehavior.HasValue || runtimeFrameworkName == "Microsoft.NETCore.App" )
                    {
                        rollForwardBehavior = rollForwardBehaviorKind;
                    }
                }
                else
                {
                    return false;
                }
            }

            runtimeFrameworks = runtimeFrameworksList.ToArray();

            return true;
        }

        /// <summary>
        /// Picks one installed runtime version for a framework name. A ToolsRuntimeVersion override
        /// takes one of three paths: a major or major.minor value, a prerelease value, or an exact
        /// release. Without an override the choice follows the SDK's own runtime version, or else
        /// the SDK's major.minor. Each path sets a roll-forward kind, and the chosen pair must then
        /// be in the installed list.
        /// </summary>
        internal bool GetRuntimeFrameworkVersion(
            NuGetVersion netCoreSdkVersion,
            string runtimeFrameworkName,
            out RuntimeFramework? runtimeFramework,
            out NetCoreRollForwardKind? rollForwardBehavior,
            CancellationToken cancellationToken )
        {
            runtimeFramework = null;
            NuGetVersion version = null;
            rollForwardBehavior = null;

            this.buildClient.Logger.LogVerbose( "Detecting a suitable " + runtimeFrameworkName + " runtime version to execute PostSharp." );
            
            // Fills the shared installed-runtime table on first use; all lookups below read that
            // table.
            if ( !this.ReadInstalledRuntimeVersions( cancellationToken ) )
            {
                return false;
            }

            if ( !string.IsNullOrEmpty( this.buildClient.ToolsRuntimeVersion ) )
            {
                // Runtime version is forced.
                if ( StringComparer.OrdinalIgnoreCase.Equals( runtimeFrameworkName, "Microsoft.NETCore.App" ) )
                {
                    this.buildClient.Logger.LogMessage( "User runtime version override: {0}.", this.buildClient.ToolsRuntimeVersion );
                }

                if ( !NuGetVersion.TryParse( this.buildClient.ToolsRuntimeVersion, out var userOverriddenVersion ) )
                {
                    this.buildClient.Logger.LogError( "Invalid value \"{0}\" of the ToolsRuntimeVersion property: Unable to parse.", this.buildClient.ToolsRuntimeVersion );
                    return false;
                }

                // Counts dots to tell how specific the override is: "3" gives 0, "3.1" gives 1 and
                // "3.1.2" gives 2.
                var components = this.buildClient.ToolsRuntimeVersion.Count( c => c == '.' );

                // Example: "3.1" keeps release runtimes with major 3 and minor 1, while "3" keeps
                // any minor of major 3. Both keep only versions at or above the supported minimum
                // and take the one listed last.
                if ( components < 2 && string.IsNullOrEmpty( userOverriddenVersion.Release ) )
                {
                    // The version is a major version.
                    var highestMinorVersion = this.GetSharedState().InstalledRuntimeFrameworks.Values
                        .Where( v => !v.Version.IsPrerelease )
                        .Where( v => v.Name == runtimeFrameworkName )
                        .Where( v => v.Version.Major == userOverriddenVersion.Major && ( components == 0 || v.Version.Minor == userOverriddenVersion.Minor ) )
                        .Where( v => v.Version >= NetCoreConstants.MinimumSupportedRuntimeVersion )
                        .OrderByDescending( v => v.Order )
                        .FirstOrDefault().Version;

                    // CliRuntimeFrameworkInfo is a struct, so FirstOrDefault on an empty sequence
                    // yields a default value whose Version is null; that null is what signals that
                    // nothing matched.
                    if ( highestMinorVersion == null )
                    {
                        this.buildClient.Logger.LogError( "Invalid value \"" + this.buildClient.ToolsRuntimeVersion + "\" of the ToolsRuntimeVersion property: " +
                            $"No matching version equals or above {NetCoreConstants.MinimumSupportedRuntimeVersion} is installed. Please install a compatible runtime and restart Visual Studio." );
                        return false;
                    }

                    version = highestMinorVersion;
                    rollForwardBehavior = NetCoreRollForwardKind.Disable;
                    this.buildClient.Logger.LogVerbose( "Selecting the highest available minor version: {0}.", version );
                }
                else if ( !string.IsNullOrEmpty( userOverriddenVersion.Release ) )
                {
                    // It is a pre-release version, we have to look for an exact match, or for an higher regular version.
                    if ( !this.GetSharedState().InstalledRuntimeFrameworks.ContainsKey( (runtimeFrameworkName, userOverriddenVersion) ) )
                    {
                        // We need to look for an higher regular version.
                        if ( StringComparer.OrdinalIgnoreCase.Equals( runtimeFrameworkName, "Microsoft.NETCore.App" ) )
                        {
                            this.buildClient.Logger.LogError( "Invalid value \"" + this.buildClient.ToolsRuntimeVersion + "\" of the ToolsRuntimeVersion property: " +
                                $"No matching {runtimeFrameworkName} runtime version is installed. Please install the specified runtime version and restart Visual Studio." );
                            return false;
                        }

                        var higherVersion = this.GetSharedState().InstalledRuntimeFrameworks.Values
                            .Where( v => v.Name == runtimeFrameworkName )
                            .Where( v => v.Version.Major == userOverriddenVersion.Major && v.Version.Minor == userOverriddenVersion.Minor )
                            .Where( v => v.Version >= userOverriddenVersion )
                            .OrderBy( v => v.Order )
                            .FirstOrDefault().Version;

                        if ( higherVersion == null )
                        {
                            this.buildClient.Logger.LogError( "Invalid value \"" + this.buildClient.ToolsRuntimeVersion + "\" of the ToolsRuntimeVersion property: " +
                                $"No matching {runtimeFrameworkName} runtime version is installed. Please install the specified runtime version and restart Visual Studio." );
                            return false;
                        }

                        this.buildClient.Logger.LogVerbose( "Selecting the higher preview version: {0}.", higherVersion );
                        version = higherVersion;
                        rollForwardBehavior = NetCoreRollForwardKind.Disable;
                    }
                    else
                    {
                        this.buildClient.Logger.LogVerbose( "Selecting the exact preview version: {0}.", userOverriddenVersion );
                        version = userOverriddenVersion;
                        rollForwardBehavior = NetCoreRollForwardKind.Disable;
                    }
                }
                else
                {
                    // We got a regular exact version. Check whether it is compatible.
                    if ( userOverriddenVersion < NetCoreConstants.MinimumSupportedRuntimeVersion )
                    {
                        this.buildClient.Logger.LogError( "Invalid value \"" + this.buildClient.ToolsRuntimeVersion + "\" of the ToolsRuntimeVersion property: " +
                            $"PostSharp supports only version {NetCoreConstants.MinimumSupportedRuntimeVersion} or above." );
                        return false;
                    }

                    if ( !this.GetSharedState().InstalledRuntimeFrameworks.ContainsKey((runtimeFrameworkName, userOverriddenVersion)) )
                    {
                        this.buildClient.Logger.LogError( "Invalid value \"" + this.buildClient.ToolsRuntimeVersion + "\" of the ToolsRuntimeVersion property: " +
                            "The specified runtime version is not installed. Please install the runtime, then restart Visual Studio." );
                        return false;
                    }

                    this.buildClient.Logger.LogVerbose( "Selecting the exact version: {0}.", userOverriddenVersion );
                    version = userOverriddenVersion;
                    rollForwardBehavior = NetCoreRollForwardKind.Disable;
                }
            }
            else
            {
                // Runtime version is not forced. We have to find an adequate one.
                NuGetVersion sdkRuntimeVersion = null;

                // The SDK may specify a specific runtime version.
                sdkRuntimeVersion = this.GetSdkRuntimeVersion( netCoreSdkVersion, cancellationToken );

                // For a release SDK, any release runtime with the same major.minor as the SDK's
                // own runtime and an equal or higher patch qualifies, and the last-listed one
                // wins. Example: required 3.1.2 with 3.1.0 and 3.1.5 installed selects 3.1.5.
                if ( sdkRuntimeVersion != null )
                {
                    // Runtime version is specified by the SDK.
                    if ( !netCoreSdkVersion.IsPrerelease )
                    {
                        this.buildClient.Logger.LogDiagnosticMessage( $"Searching for latest runtime patch compatible with SDK {netCoreSdkVersion}. Minimum runtime version is {sdkRuntimeVersion}." );
                        var capableVersion = this.GetSharedState().InstalledRuntimeFrameworks.Values
                            .Where( v => v.Name == runtimeFrameworkName )
                            .OrderByDescending( v => v.Order )
                            .Select( v => v.Version )
                            .Where( v => !v.IsPrerelease )
                            .Where( v => v.Major == sdkRuntimeVersion.Major && v.Minor == sdkRuntimeVersion.Minor && v.Patch >= sdkRuntimeVersion.Patch )
                            .FirstOrDefault();

                        if ( capableVersion != null )
                        {
                            version = capableVersion;
                            this.buildClient.Logger.LogDiagnosticMessage( "Detected SDK runtime version's latest patch: {0}.", version );
                            rollForwardBehavior = NetCoreRollForwardKind.Minor;
                        }
                        else
                        {
                            this.buildClient.Logger.LogError( $"Could not find any runtime compatible with SDK {netCoreSdkVersion}." );
                            return false;
                        }
                    }
                    else
                    {
                        this.buildClient.Logger.LogDiagnosticMessage( $"Searching for preview runtime version compatible with SDK {netCoreSdkVersion}. Required version is {sdkRuntimeVersion}." );
                        if ( GetSharedState().InstalledRuntimeFrameworks.ContainsKey( ( runtimeFrameworkName, sdkRuntimeVersion ) ) )
                        {
                            version = sdkRuntimeVersion;
                            this.buildClient.Logger.LogDiagnosticMessage( "Detected preview SDK exact runtime version: {0}.", version );
                            rollForwardBehavior = NetCoreRollForwardKind.Disable;
                        }
                        else
                        {
                            this.buildClient.Logger.LogError( $"Could not find exact preview runtime compatible with SDK {netCoreSdkVersion}." );
                            return false;
                        }
                    }
                }
                else
                {
                    // No specified runtime version: find latest available

                    if ( !netCoreSdkVersion.IsPrerelease )
                    {
                        // Find latest patch version.
                        var latestPatch = GetSharedState().InstalledRuntimeFrameworks.Values
                            .Where( v => v.Name == runtimeFrameworkName )
                            .OrderByDescending( v => v.Order )
                            .Select( v => v.Version )
                            .Where( v => !v.IsPrerelease )
                            .Where( v => v.Major == netCoreSdkVersion.Major && v.Minor >= netCoreSdkVersion.Minor )
                            .FirstOrDefault();

                        if ( latestPatch != null )
                        {
                            version = latestPatch;
                            this.buildClient.Logger.LogDiagnosticMessage( "Detected SDK runtime version's latest patch: {0}.", version );
                            rollForwardBehavior = NetCoreRollForwardKind.Minor;
                        }
                        else
                        {
                            this.buildClient.Logger.LogError( $"Could not find any runtime compatible with SDK {netCoreSdkVersion}." );
                            return false;
                        }
                    }
                    else
                    {
                        // Find latest preview version.
                        var latestPreview = GetSharedState().InstalledRuntimeFrameworks.Values
                            .Where( v => v.Name == runtimeFrameworkName )
                            .OrderByDescending( v => v.Order )
                            .Select( v => v.Version )
                            .Where( v => v.IsPrerelease )
                            .Where( v => v.Major == netCoreSdkVersion.Major && v.Minor == netCoreSdkVersion.Minor )
                            .FirstOrDefault();

                        if ( latestPreview != null )
                        {
                            version = latestPreview;
                            this.buildClient.Logger.LogDiagnosticMessage( "Detected SDK runtime version's latest preview: {0}.", latestPreview );
                            rollForwardBehavior = NetCoreRollForwardKind.Minor;
                        }
                        else
                        {
                            this.buildClient.Logger.LogError( $"Could detect preview runtime compatible with SDK {netCoreSdkVersion}." );
                            return false;
                        }
                    }
                }
            }

            // Kept as a final guard; every branch above either sets a version or returns false.
            if ( (SemanticVersion) version == null )
            {
                this.buildClient.Logger.LogError( $"Could not detect runtime for sdk {netCoreSdkVersion}." );
                return false;
            }

            // The directory comes from the installed-runtime table, so the selected name and
            // version pair must be present there.
            if ( !GetSharedState().InstalledRuntimeFrameworks.TryGetValue( (runtimeFrameworkName, version), out var version1Info ) )
            {
                this.buildClient.Logger.LogError( $"Could not detect directory for selected {runtimeFrameworkName} runtime version {version}." );
                return false;
            }

            this.buildClient.Logger.LogDiagnosticMessage( $"Using runtime version {version} in directory {version1Info.Directory}. Rollforward behavior: {rollForwardBehavior}" );

            runtimeFramework = new RuntimeFramework( runtimeFrameworkName, version, version1Info.Directory );
            return true;
        }

        /// <summary>
        /// Reads the Microsoft.NETCore.App version named in the SDK's dotnet.runtimeconfig.json. It
        /// returns null when the SDK directory cannot be determined, the file is missing, another
        /// framework is named, or the version does not parse. Invalid JSON makes JToken.Parse throw
        /// out of this method.
        /// </summary>
        private NuGetVersion GetSdkRuntimeVersion( NuGetVersion netCoreSdkVersion, CancellationToken cancellationToken )
        {
            if ( this.GetNetCoreSdkDirectory( netCoreSdkVersion, out var netCoreSdkDirectory, cancellationToken ) )
            {
                var runtimeConfigPath = Path.Combine( netCoreSdkDirectory, "dotnet.runtimeconfig.json" );
                if ( this.FileExists( runtimeConfigPath ) )
                {
                    var runtimeConfigJson = JToken.Parse( this.FileReadAllText( runtimeConfigPath ) );
                    // Null-conditional indexing turns any missing runtimeOptions, framework, name
                    // or version property into null instead of an exception.
                    var sdkRuntimeFramework = runtimeConfigJson?["runtimeOptions"]?["framework"]?["name"]?.Value<string>();
                    var sdkRuntimeVersion = runtimeConfigJson?["runtimeOptions"]?["framework"]?["version"]?.Value<string>();

                    this.buildClient.Logger.LogDiagnosticMessage( "SDK runtime framework string: {0}.", sdkRuntimeFramework );
                    this.buildClient.Logger.LogDiagnosticMessage( "SDK runtime version string: {0}.", sdkRuntimeVersion );

                    if ( sdkRuntimeFramework == "Microsoft.NETCore.App" && sdkRuntimeVersion != null && NuGetVersion.TryParse( sdkRuntimeVersion, out var version ) )
                    {
                        return version;
                    }
                }
                else
                {
                    this.buildClient.Logger.LogDiagnosticMessage( $"SDK runtimeconfig.json does not exist: {runtimeConfigPath}" );
                }
            }
            else
            {
                this.buildClient.Logger.LogDiagnosticMessage( "Failed to determine SDK directory." );
            }
            return null;
        }

        /// <summary>
        /// Runs the selected dotnet executable with the given arguments and COREHOST_TRACE set to
        /// "0". The returned flag and exit code feed RunCliCommand's error handling.
        /// </summary>
        protected virtual bool InvokeTool( string command, out int exitCode, out string commandOutput, CancellationToken cancellationToken )
        {
            return ToolInvocationHelper.InvokeTool( this.buildClient.Logger, this.GetDotNetCliCommand(), command, null, out exitCode, out commandOutput, ("COREHOST_TRACE", "0"));
        }

        /// <summary>
        /// Process-wide cache of the two CLI listings. Each result flag stays null until its
        /// listing is parsed successfully, so a failed CLI call is retried on the next request.
        /// </summary>
        protected class SharedState
        {
            /// <summary>
            /// Keyed by framework name and version, so the same version of different frameworks,
            /// for example Microsoft.NETCore.App and Microsoft.AspNetCore.App, has separate
            /// entries.
            /// </summary>
            public Dictionary<(string Name, NuGetVersion Version), NetCoreResolver.CliRuntimeFrameworkInfo> InstalledRuntimeFrameworks { get; } = new Dictionary<(string Name, NuGetVersion Version), NetCoreResolver.CliRuntimeFrameworkInfo>();
            public bool? InstalledRuntimeVersionsResult { get; set; }

            public Dictionary<NuGetVersion, NetCoreResolver.CliSdkVersionInfo> InstalledSdkVersions { get; } = new Dictionary<NuGetVersion, NetCoreResolver.CliSdkVersionInfo>();
            public bool? InstalledSdkVersionsResult { get; set; }
        }

        /// <summary>
        /// One entry from `dotnet --list-sdks`: the parsed version, the SDK folder (list directory
        /// plus version), and its position among the kept entries.
        /// </summary>
        protected struct CliSdkVersionInfo
        {
            public readonly NuGetVersion Version;

            public readonly string Directory;

            /// <summary>
            /// Zero-based count of entries added before this one during parsing.
            /// </summary>
            public readonly int Order;

            public CliSdkVersionInfo( NuGetVersion version, string directory, int order )
            {
                this.Version = version;
                this.Directory = directory;
                this.Order = order;
            }
        }

        /// <summary>
        /// One entry from `dotnet --list-runtimes`. Order is its position among the kept entries,
        /// and the selection queries sort by Order to prefer the first or last listed runtime.
        /// </summary>
        public struct CliRuntimeFrameworkInfo
        {
            public readonly string Name;

            public readonly NuGetVersion Version;

            public readonly string Directory;

            public readonly int Order;

            public CliRuntimeFrameworkInfo( string name, NuGetVersion version, string directory, int order )
            {
                this.Name = name;
                this.Version = version;
                this.Directory = directory;
                this.Order = order;
            }
        }

        /// <summary>
        /// Static, so every NetCoreResolver in the process shares the same cached listings.
        /// </summary>
        private static readonly SharedState sharedState = new SharedState();

        /// <summary>
        /// Virtual, so a subclass can supply its own state in place of the process-wide instance.
        /// </summary>
        protected virtual SharedState GetSharedState() => sharedState;

        /// <summary>
        /// File system probes are virtual as well, letting a subclass replace disk access.
        /// </summary>
        public virtual bool DirectoryExists( string path ) => Directory.Exists( path );
        public virtual bool FileExists( string path ) => File.Exists( path );
        public virtual string FileReadAllText( string path ) => System.IO.File.ReadAllText( path );

        /// <summary>
        /// Runs a CLI command and turns its failure modes into logged errors and a false result.
        /// Exit code 1 is reported as an unsupported argument, other nonzero exits log the tool
        /// output, and blank output also counts as failure.
        /// </summary>
        private bool RunCliCommand( string command, out string commandOutput, CancellationToken cancellationToken )
        {
            commandOutput = null;
            try
            {
                if ( !this.InvokeTool( command, out var exitCode, out commandOutput, cancellationToken ) )
                {
                    if ( exitCode == 1 )
                    {
                        var commandToLog = "--list-runtimes";
                        this.buildClient.Logger.LogError(
                            "The version of dotnet.exe installed on your computer does not support the {0} argument. " +
                            "Please install .NET Core SDK {1} or later.", commandToLog, NetCoreConstants.MinimumSupportedSdkVersion );
                        return false;
                    }
                    else
                    {
                        this.buildClient.Logger.LogError( "Invocation of \"{0} {1}\" failed with exit code {2}. Tool output:\n{3}",
                            this.GetDotNetCliCommand(), command, exitCode, commandOutput );
                        return false;
                    }
                }
            }
            catch ( Win32Exception e ) when (e.ErrorCode == unchecked((int)0x80004005) /* trying to run an inexistent executable */ )
            {
                this.buildClient.Logger.LogError(
                    $".NET Core SDK is not installed on your computer or the current value of PATH environment values does not contain .NET Core SDK directory. " +
                    $"Please install .NET Core SDK {NetCoreConstants.MinimumSupportedSdkVersion} or later." );
                return false;
            }

            if ( string.IsNullOrWhiteSpace( commandOutput ) )
            {
                this.buildClient.Logger.LogError( "\"{0} {1}\" did not return any output.", this.GetDotNetCliCommand(), command );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses `dotnet --list-sdks` once per process into SharedState.InstalledSdkVersions.
        /// Lines are expected as "version [directory]", and each SDK folder is the directory
        /// combined with the version.
        /// </summary>
        private bool ReadInstalledSdkVersions( CancellationToken cancellationToken )
        {
            if ( this.GetSharedState().InstalledSdkVersionsResult == true )
            {
                this.buildClient.Logger.LogVerbose( "List of installed .NET Core SDKs is already loaded." );
                return true;
            }

            this.buildClient.Logger.LogVerbose( "Getting list of installed .NET Core runtimes." );
            if ( !this.RunCliCommand( "--list-sdks", out var output, cancellationToken ) )
            {
                return false;
            }

            // Example: a line "3.1.100 [/usr/share/dotnet/sdk]" yields version "3.1.100" and
            // directory "/usr/share/dotnet/sdk". A line without a bracketed directory fails to
            // match and is skipped with a warning.
            var entryRegex = new Regex( @"\s*(?<version>[^ ]*) " + @"\[(?<directory>[^\]]*)\]\s*" );

            var count = 0;
            foreach ( var line in output.Split( '\n' ) )
            {
                if ( string.IsNullOrWhiteSpace( line ) )
                {
                    continue;
                }

                var match = entryRegex.Match( line );
                if ( !match.Success )
                {
                    this.buildClient.Logger.LogWarning( "Cannot parse the output of 'dotnet --list-sdks': invalid line: {0}", line );
                    continue;
                }

                var version = match.Groups["version"].Value;
                var directory = match.Groups["directory"].Value;
                this.buildClient.Logger.LogDiagnosticMessage( "Detected sdk version " + version + " under \"" + directory + "\"." );

                // NuGetVersion.Parse throws on a version it cannot read, which aborts the whole
                // listing.
                var versionTyped = NuGetVersion.Parse( version );
                var path = Path.Combine( directory, versionTyped.ToString() );
                // Entries whose folder does not exist, and repeats of an already recorded version,
                // are ignored. The counter advances only for added entries, so Order numbers kept
                // entries without gaps.
                if ( this.DirectoryExists( path ) && !this.GetSharedState().InstalledSdkVersions.TryGetValue( versionTyped, out var existingInfo ) )
                {
                    this.GetSharedState().InstalledSdkVersions.Add( versionTyped, new CliSdkVersionInfo( versionTyped, path, count++ ) );
                }
            }
            // Marks the list as loaded only after the whole output is processed; later calls
            // return immediately.
            this.GetSharedState().InstalledSdkVersionsResult = true;
            return true;
        }

        /// <summary>
        /// Parses `dotnet --list-runtimes` once per process into
        /// SharedState.InstalledRuntimeFrameworks. Lines are expected as "name version
        /// [directory]", and each runtime folder is the directory combined with the version.
        /// </summary>
        private bool ReadInstalledRuntimeVersions( CancellationToken cancellationToken )
        {
            if ( this.GetSharedState().InstalledRuntimeVersionsResult == true )
            {
                this.buildClient.Logger.LogVerbose( "List of installed .NET Core runtimes is already loaded." );
                return true;
            }

            this.buildClient.Logger.LogVerbose( "Getting list of installed .NET Core runtimes." );
            if ( !this.RunCliCommand( "--list-runtimes", out var output, cancellationToken ) )
            {
                return false;
            }

            // Example: "Microsoft.NETCore.App 3.1.5
            // [/usr/share/dotnet/shared/Microsoft.NETCore.App]" splits into name, version and
            // directory. Each of the first two fields must be free of spaces and followed by one
            // space.
            var entryRegex = new Regex( @"\s*(?<name>[^ ]*) " +
                    @"(?<version>[^ ]*) " +
                    @"\[(?<directory>[^\]]*)\]\s*" );
            
            var count = 0;
            foreach ( var line in output.Split( '\n' ) )
            {
                if ( string.IsNullOrWhiteSpace( line ) )
                {
                    continue;
                }

                var match = entryRegex.Match( line );
                if ( !match.Success )
                {
                    this.buildClient.Logger.LogWarning( "Cannot parse the output of 'dotnet --list-runtimes': invalid line: {0}", line );
                    continue;
                }

                var name = match.Groups["name"].Value;
                var version = match.Groups["version"].Value;
                var directory = match.Groups["directory"].Value;
                this.buildClient.Logger.LogDiagnosticMessage( "Detected " + name + " runtime version " + version + " under \"" + directory + "\"." );

                var versionTyped = NuGetVersion.Parse( version );
                var path = Path.Combine( directory, versionTyped.ToString() );
                // Only runtimes whose folder exists and whose name and version pair is new are
                // recorded. The Order values follow the listing order of the kept lines, which the
                // "listed first" and "listed last" selections above rely on.
                if ( this.DirectoryExists( path ) && !this.GetSharedState().InstalledRuntimeFrameworks.TryGetValue( (name, versionTyped), out var existingInfo ) )
                {
                    this.GetSharedState().InstalledRuntimeFrameworks.Add( (name, versionTyped), new CliRuntimeFrameworkInfo( name, versionTyped, path, count++ ) );
                }
            }

            this.GetSharedState().InstalledRuntimeVersionsResult = true;
            return true;
        }
    }
}
