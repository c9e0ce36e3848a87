/*
 * Works out which dotnet CLI, runtime identifier (RID), SDK and shared runtime frameworks the
 * build should use to run a .NET process, and checks the host OS, processor architecture, SDK
 * version and target framework against what the code accepts. Settings come from the IBuildClient
 * first. Anything missing is filled in by running the dotnet CLI with --version, --list-sdks or
 * --list-runtimes and parsing its text output. EnsureRuntimePlatformCompatible has to succeed
 * before GetDotNetCliCommand, GetRuntimeIdentifier or any CLI call that does not use the implicit
 * executable, because those read the fields it fills. Parsed SDK and runtime listings live in one
 * static SharedState, so after one successful read every instance in the process reuses them. Most
 * failures are logged through the client's logger and reported as false; a few paths throw
 * InvalidOperationException instead.
 */
using Microsoft.Build.Utilities;
using Newtonsoft.Json.Linq;
using NuGet.Frameworks;
using NuGet.Versioning;
using PostSharp.Compiler.Client;
using PostSharp.Platform.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.XPath;
using Microsoft.Build.Framework;

namespace PostSharp.MSBuild.NetCore
{
    /// <summary>
    /// Per-build platform choices live in four instance fields, while the installed SDK and runtime
    /// listings live in the static shared state and outlast any one instance.
    /// </summary>
    internal class NetCoreResolver
    {
        /// <summary>
        /// Static and created once, so every resolver in the process, whatever its build client,
        /// reads and fills the same cached listings unless GetSharedState is overridden.
        /// </summary>
        static readonly SharedState sharedState = new SharedState();
        private readonly IBuildClient buildClient;
        /// <summary>
        /// The four target fields are set together by EnsureRuntimePlatformCompatible. They stay
        /// null before that call and after a failed call, because every failure path assigns null
        /// to all four out parameters.
        /// </summary>
        private string targetDotNetRoot;
        private string targetDotNetCoreCli;
        /// <summary>
        /// targetRuntimeIdentifier is the RID of the chosen CLI and sdkRuntimeIdentifier is the RID
        /// of the SDK running the build. The two differ only when a Windows build is redirected to
        /// a CLI of another architecture, and EnsureTargetNetCoreSdkInstalled checks exactly that
        /// case.
        /// </summary>
        private string targetRuntimeIdentifier;
        private string sdkRuntimeIdentifier;

        /// <summary>
        /// The build client supplies every project setting read below and also the logger that
        /// receives all errors, warnings and diagnostics.
        /// </summary>
        public NetCoreResolver( IBuildClient buildClient )
        {
            this.buildClient = buildClient;
        }

        /// <summary>
        /// The platform checks in this class go through these virtual seams instead of calling
        /// RuntimeInformation and Environment directly, so a subclass can present a different host.
        /// </summary>
        public virtual Architecture GetProcessArchitecture()
        {
            return RuntimeInformation.ProcessArchitecture;
        }

        public virtual bool IsOSPlatform( OSPlatform platform )
        {
            return RuntimeInformation.IsOSPlatform( platform );
        }

        public virtual string GetOSDescription()
        {
            // The OS description text is the only source of the Windows version number used by
            // ResolveNativeFramework.
            return RuntimeInformation.OSDescription;
        }

        public virtual string? GetEnvironmentVariable( string variable )
        {
            return Environment.GetEnvironmentVariable( variable );
        }

        /// <summary>
        /// Checks the project's ProcessorArchitecture, compared case-insensitively, against the OS
        /// architecture and logs one error per rejected combination. Empty or AnyCPU is accepted on
        /// Windows X86, X64 or Arm64 and on any OS running X64 or Arm64. x86 needs Windows on X86,
        /// X64 or Arm64. x64 needs an X64 OS, or Windows on Arm64. arm64 needs an Arm64 OS of any
        /// kind. Every other value is rejected.
        /// </summary>
        public bool EnsureProcessorArchitectureCompatible()
        {
            if ( string.IsNullOrEmpty( this.buildClient.ProcessorArchitecture ) ||
                 this.buildClient.ProcessorArchitecture!.Equals( "anycpu", StringComparison.OrdinalIgnoreCase ) )
            {
                // The is-pattern binds tighter than &&, so this reads as Windows and one of the
                // three listed architectures.
                var isOsArm64Windows = IsOSPlatform( OSPlatform.Windows ) && this.GetOSArchitecture() is Architecture.X86 or Architecture.X64 or Architecture.Arm64;

                if ( !isOsArm64Windows )
                {
                    // Second test ignores the OS: Linux on Arm64 or macOS on X64 passes here,
                    // while an Arm or other OS architecture fails on every platform.
                    var osArchitecture = this.GetOSArchitecture();
                    isOsArm64Windows = osArchitecture is Architecture.X64 or Architecture.Arm64;
                }

                if ( isOsArm64Windows )
                {
                    return true;
                }

                this.buildClient.Logger.LogError( "This version of PostSharp does not support building on architectures other than X86, X64, ARM64." );

                return false;
            }
            else if (this.buildClient.ProcessorArchitecture!.Equals("x86", StringComparison.OrdinalIgnoreCase))
            {
                // Only Windows hosts qualify, so an x86 project on Linux or macOS fails even on
                // X64 hardware.
                var isOsArm64Windows = IsOSPlatform(OSPlatform.Windows) && this.GetOSArchitecture() is Architecture.X86 or Architecture.X64 or Architecture.Arm64;

                if (isOsArm64Windows)
                {
                    return true;
                }

                this.buildClient.Logger.LogError("This version of PostSharp does not support building projects with \"x86\" platform target on Linux/macOS or architectures other than X86, X64, ARM64.");

                return false;
            }
            else if (this.buildClient.ProcessorArchitecture!.Equals("x64", StringComparison.OrdinalIgnoreCase))
            {
                var isOsArm64Windows = IsOSPlatform(OSPlatform.Windows) && this.GetOSArchitecture() is Architecture.X64 or Architecture.Arm64;

                // Passes on Windows X64 or Arm64, or on any OS whose architecture is X64. For
                // example, macOS on Arm64 fails here.
                if (isOsArm64Windows || GetOSArchitecture() == Architecture.X64)
                {
                    return true;
                }


                this.buildClient.Logger.LogError("This version of PostSharp does not support building projects with \"x64\" platform target on non-X64 system with exception of Windows ARM64.");

                return false;
            }
            else if (this.buildClient.ProcessorArchitecture!.Equals("arm64", StringComparison.OrdinalIgnoreCase))
            {
                // If the OS is ARM64, then we can build ARM64 projects.
                var isOsArm64Windows = this.GetOSArchitecture() == Architecture.Arm64;

                if (isOsArm64Windows)
                {
                    return true;
                }

                this.buildClient.Logger.LogError("This version of PostSharp does not support building projects with \"arm64\" platform target on non-ARM64 operating systems.");

                return false;
            }
            else
            {
                // Any other string reaches this branch, for example "arm" or a misspelled platform
                // name.
                this.buildClient.Logger.LogError( $"This version of PostSharp does not support building projects with \"{buildClient.ProcessorArchitecture}\" platform target." );

                return false;
            }
        }

        /// <summary>
        /// Stores the CLI root, CLI path and both RIDs in the instance fields that later calls
        /// read. Returns false when InitializeRuntimePlatform has already logged an error. On
        /// Windows it can also throw InvalidOperationException for a ProcessorArchitecture other
        /// than anycpu, x86, x64 or arm64.
        /// </summary>
        public bool EnsureRuntimePlatformCompatible()
        {
            return InitializeRuntimePlatform( out this.targetDotNetRoot, out this.targetDotNetCoreCli, out this.targetRuntimeIdentifier, out this.sdkRuntimeIdentifier );
        }

        /// <summary>
        /// Chooses the dotnet executable and RID in three steps. It finds the RID of the SDK
        /// running the build (from the client, then the SDK's .version file, then the current
        /// process). It rejects SDK architectures this OS is not accepted for. On Windows only, it
        /// may redirect to a side-by-side CLI of the project's architecture. Every failure assigns
        /// null to all four outputs and returns false.
        /// </summary>
        internal bool InitializeRuntimePlatform( out string? dotnetRoot, out string? dotnetCliCommand, out string? runtimeIdentifier, out string? sdkRuntimeIdentifier )
        {
            // Returns the bare executable name when the client gives no NetCore root; otherwise
            // joins that root with the executable name.
            string GetDefaultDotnetCliPath()
            {
                return string.IsNullOrEmpty( buildClient.NetCoreRoot )
                           ? NetCoreConstants.DotNetCliExecutable
                           : Path.Combine( buildClient.NetCoreRoot, NetCoreConstants.DotNetCliExecutable );
            }

            // The client's SDK RID wins whenever it is non-empty; the file and process fallbacks
            // run only without it.
            string? actualSdkRuntimeIdentifier = this.buildClient.NetCoreSdkRuntimeIdentifier;

            if ( string.IsNullOrEmpty( actualSdkRuntimeIdentifier ) )
            {
                // Also yields null when the client gives no SDK directory or the .version file is
                // missing, which moves on to the process-based guess.
                actualSdkRuntimeIdentifier = GetSdkRidFromVersionFile();

                this.buildClient.Logger.LogDiagnosticMessage( $"Determined .NET SDK RID from .version file: {actualSdkRuntimeIdentifier}" );

                if ( string.IsNullOrEmpty( actualSdkRuntimeIdentifier ) )
                {
                    // Last fallback builds the RID from the OS and the architecture of this
                    // process, not of the OS.
                    actualSdkRuntimeIdentifier = GetSdkRidFromCurrentProcess();

                    this.buildClient.Logger.LogDiagnosticMessage( $"Determined .NET SDK RID from MSBuild process: {actualSdkRuntimeIdentifier}" );
                }

                // Note that GetSdkRidFromCurrentProcess currently can only return null on Unix-like systems.
                if ( string.IsNullOrEmpty( actualSdkRuntimeIdentifier ) )
                {
                    this.buildClient.Logger.LogError( $"Unable to detect current sdk default runtime identifier." );

                    dotnetRoot = null;
                    dotnetCliCommand = null;
                    runtimeIdentifier = null;
                    sdkRuntimeIdentifier = null;

                    return false;
                }
            }

            // Derived by substring search of the RID. Null means none of x86, x64, arm64 or arm
            // appears in it, and a null fails the check below.
            var sdkArchitecture = GetArchitectureFromRid( actualSdkRuntimeIdentifier );

            this.buildClient.Logger.LogDiagnosticMessage( $"Determined .NET SDK architecture: {sdkArchitecture}" );

            // Accepts X86, X64 or Arm64 on Windows, X64 or Arm64 on Linux and macOS, and any
            // detected architecture on other OSes. For example, linux-x86 fails the third clause
            // and win-arm fails the second.
            if ( sdkArchitecture != null &&
                 ( sdkArchitecture is Architecture.X86 or Architecture.X64 or Architecture.Arm64 || !IsOSPlatform( OSPlatform.Windows ) ) &&
                 ( sdkArchitecture is Architecture.Arm64 or Architecture.X64 || !IsOSPlatform( OSPlatform.Linux ) && !IsOSPlatform( OSPlatform.OSX ) ) )
            {
                // OK
            }
            else
            {
                // The error names the full SDK RID, such as linux-x86, rather than the bare
                // architecture.
                this.buildClient.Logger.LogError( $"This version of PostSharp does not support {actualSdkRuntimeIdentifier} runtime on this Operating System." );

                dotnetRoot = null;
                dotnetCliCommand = null;
                runtimeIdentifier = null;
                sdkRuntimeIdentifier = null;

                return false;
            }

            // Only Windows can redirect to a CLI of another architecture; every other OS takes the
            // default branch at the end.
            if ( IsOSPlatform( OSPlatform.Windows ) )
            {
                var osArch = GetOSArchitecture();

                // Each tuple is (available, RID, CLI directory), chosen by OS architecture. On an
                // X86 OS nothing is available, so only a target equal to the SDK's own
                // architecture passes. On X64 the Arm64 target is unavailable. On Arm64 the x64
                // CLI sits in an x64 subfolder. Any other OS architecture gets an empty map.
                Dictionary<Architecture, (bool, string?, string?)> map = osArch switch
                                                                         {
                                                                             Architecture.X86 => new Dictionary<Architecture, (bool, string?, string?)>
                                                                                                 {
                                                                                                     { Architecture.X86, (false, null, null) },
                                                                                                     { Architecture.X64, (false, null, null) },
                                                                                                     { Architecture.Arm64, (false, null, null) }
                                                                                                 },
                                                                             Architecture.X64 => new Dictionary<Architecture, (bool, string?, string?)>
                                                                                                 {
                                                                                                     {
                                                                                                         // PROGRAMFILES(X86) is the 32-bit program files
                                                                                                         // folder on 64-bit Windows, where an x86 dotnet
                                                                                                         // install goes.
                                                                                                         Architecture.X86, (true, "win-x86",
                                                                                                                            Path.Combine(
                                                                                                                                GetEnvironmentVariable( "PROGRAMFILES(X86)" )!,
                                                                                                                                "dotnet" ))
                                                                                                     },
                                                                                                     {
                                                                                                         // PROGRAMW6432 names the 64-bit program files folder
                                                                                                         // whatever the bitness of the current process.
                                                                                                         Architecture.X64, (true, "win-x64",
                                                                                                                            Path.Combine(
                                                                                                                                GetEnvironmentVariable( "PROGRAMW6432" )!,
                                                                                                                                "dotnet" ))
                                                                                                     },
                                                                                                     { Architecture.Arm64, (false, null, null) }
                                                                                                 },
                                                                             Architecture.Arm64 => new Dictionary<Architecture, (bool, string?, string?)>
                                                                                                   {
                                                                                                       {
                                                                                                           Architecture.X86, (true, "win-x86",
                                                                                                                              Path.Combine(
                                                                                                                                  GetEnvironmentVariable(
                                                                                                                                      "PROGRAMFILES(X86)" )!,
                                                                                                                                  "dotnet" ))
                                                                                                       },
                                                                                                       {
                                                                                                           Architecture.X64, (true, "win-x64",
                                                                                                                              Path.Combine(
                                                                                                                                  GetEnvironmentVariable(
                                                                                                                                      "PROGRAMW6432" )!,
                                                                                                                                  "dotnet",
                                                                                                                                  "x64" ))
                                                                                                       },
                                                                                                       {
                                                                                                           // On Arm64 Windows the native Arm64 CLI uses the
                                                                                                           // plain dotnet folder, while the x64 CLI above uses
                                                                                                           // its x64 subfolder.
                                                                                                           Architecture.Arm64, (true, "win-arm64",
                                                                                                                                Path.Combine(
                                                                                                                                    GetEnvironmentVariable(
                                                                                                                                        "PROGRAMW6432" )!,
                                                                                                                                    "dotnet" ))
                                                                                                       }
                                                                                                   },
                                                                             _ => new Dictionary<Architecture, (bool, string?, string?)>()
                                                                         };

                // Empty or AnyCPU keeps the CLI the build already uses. Both RIDs become the SDK
                // RID, so EnsureTargetNetCoreSdkInstalled later returns true without running a
                // CLI.
                if ( string.IsNullOrEmpty( this.buildClient.ProcessorArchitecture ) ||
                     StringComparer.OrdinalIgnoreCase.Equals( this.buildClient.ProcessorArchitecture, "anycpu" ) )
                {
                    this.buildClient.Logger.LogDiagnosticMessage( $"Target platform is AnyCPU, use default .NET CLI." );

                    dotnetRoot = this.buildClient.NetCoreRoot;
                    dotnetCliCommand = GetDefaultDotnetCliPath();
                    runtimeIdentifier = actualSdkRuntimeIdentifier;
                    sdkRuntimeIdentifier = actualSdkRuntimeIdentifier;

                    return true;
                }
                else
                {
                    // Maps the platform case-insensitively. Strings outside the three cases throw
                    // instead of logging, although EnsureProcessorArchitectureCompatible reports
                    // those same strings as errors.
                    var targetPlatform =
                        this.buildClient.ProcessorArchitecture!.ToLowerInvariant() switch
                        {
                            "x86" => Architecture.X86,
                            "x64" => Architecture.X64,
                            "arm64" => Architecture.Arm64,
                            _ => throw new InvalidOperationException( $"Targeting unsupported platform {this.buildClient.ProcessorArchitecture}." )
                        };

                    // When the target matches the SDK's architecture, for example an x64 project
                    // built by a win-x64 SDK, no redirection is needed.
                    if ( targetPlatform == sdkArchitecture )
                    {
                        this.buildClient.Logger.LogDiagnosticMessage( $"Target platform is {targetPlatform}, use default .NET CLI." );

                        dotnetRoot = this.buildClient.NetCoreRoot;
                        dotnetCliCommand = GetDefaultDotnetCliPath();
                        runtimeIdentifier = actualSdkRuntimeIdentifier;
                        sdkRuntimeIdentifier = actualSdkRuntimeIdentifier;

                        return true;
                    }

                    var (targetPlatformAvailable, targetRuntimeIdentifier, targetDotNetCliDirectory) = map[targetPlatform];

                    // Example: an arm64 project on X64 Windows with a win-x64 SDK reaches this
                    // point and fails, because the X64 map marks Arm64 unavailable.
                    if ( !targetPlatformAvailable )
                    {
                        this.buildClient.Logger.LogError( $"Targeting {targetPlatform} platform on {osArch} Windows OS is not supported." );

                        dotnetRoot = null;
                        dotnetCliCommand = null;
                        runtimeIdentifier = null;
                        sdkRuntimeIdentifier = null;

                        return false;
                    }

                    // The directory is non-null here because every entry marked available in the
                    // map carries one.
                    var targetPlatformDotNetCli = Path.Combine( targetDotNetCliDirectory!, NetCoreConstants.DotNetCliExecutable );

                    // Only the executable's existence is checked at this step. Whether it selects
                    // the same SDK version is left to EnsureTargetNetCoreSdkInstalled.
                    if ( !FileExists( targetPlatformDotNetCli ) )
                    {
                        this.buildClient.Logger.LogError(
                            $"The build targets {targetPlatform} platform. Could not find {targetPlatform} .NET CLI on path \"{targetPlatformDotNetCli}\". " +
                            $"Please make sure .NET SDK of this architecture is installed." );

                        dotnetRoot = null;
                        dotnetCliCommand = null;
                        runtimeIdentifier = null;
                        sdkRuntimeIdentifier = null;

                        return false;
                    }

                    this.buildClient.Logger.LogDiagnosticMessage( $"Target platform is {targetPlatform}, use .NET CLI on: {targetPlatformDotNetCli}" );

                    // Example: an x86 project on X64 Windows with a win-x64 SDK gets the dotnet
                    // folder under the 32-bit program files directory and RID win-x86, while
                    // sdkRuntimeIdentifier stays win-x64.
                    dotnetRoot = targetDotNetCliDirectory;
                    dotnetCliCommand = targetPlatformDotNetCli;
                    runtimeIdentifier = targetRuntimeIdentifier;
                    sdkRuntimeIdentifier = actualSdkRuntimeIdentifier;

                    return true;
                }
            }
            else
            {
                // NOTE: dotnet could be run by AnyCPU MSBuild process running on x64 OSX.
                this.buildClient.Logger.LogDiagnosticMessage( "Running on Linux or Mac, use default .NET CLI." );

                // On Linux, macOS and other non-Windows hosts the target RID always equals the SDK
                // RID, whatever the project's platform.
                dotnetRoot = this.buildClient.NetCoreRoot;
                dotnetCliCommand = GetDefaultDotnetCliPath();
                runtimeIdentifier = actualSdkRuntimeIdentifier;
                sdkRuntimeIdentifier = actualSdkRuntimeIdentifier;

                return true;
            }
        }

        /// <summary>
        /// The order of the tests matters because "arm" is a substring of "arm64". For example,
        /// "osx-arm64" gives Arm64, "linux-arm" gives Arm, and "browser-wasm" gives null.
        /// </summary>
        private static Architecture? GetArchitectureFromRid( string runtimeIdentifier )
        {
            if ( runtimeIdentifier.IndexOf( "x86", StringComparison.OrdinalIgnoreCase ) != -1 )
            {
                return Architecture.X86;
            }
            else if ( runtimeIdentifier.IndexOf( "x64", StringComparison.OrdinalIgnoreCase ) != -1 )
            {
                return Architecture.X64;
            }
            else if ( runtimeIdentifier.IndexOf( "arm64", StringComparison.OrdinalIgnoreCase ) != -1 )
            {
                return Architecture.Arm64;
            }
            else if ( runtimeIdentifier.IndexOf( "arm", StringComparison.OrdinalIgnoreCase ) != -1 )
            {
                return Architecture.Arm;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Takes the third non-empty line of the SDK's .version file as the RID. Returns null when
        /// the client gives no SDK directory, the file is missing, or the file has fewer than three
        /// non-empty lines.
        /// </summary>
        private string? GetSdkRidFromVersionFile()
        {
            if ( string.IsNullOrEmpty( this.buildClient.NetCoreSdkDirectory ) )
            {
                return null;
            }

            var dotnetVersionFile = Path.Combine( this.buildClient.NetCoreSdkDirectory!, ".version" );

            if ( !FileExists( dotnetVersionFile ) )
            {
                return null;
            }

            // Splitting on each character of Environment.NewLine and dropping empty entries means
            // a "\r\n" pair leaves no blank entries, and blank lines do not shift the index of the
            // line read below.
            var sdkVersionFileLines = FileReadAllText( dotnetVersionFile ).Split( Environment.NewLine.ToCharArray() ).Where( l => !string.IsNullOrEmpty( l ) ).ToArray();

            if ( sdkVersionFileLines.Length < 3 )
            {
                return null;
            }

            return sdkVersionFileLines[2];
        }

        /// <summary>
        /// Example: an X64 process on Windows yields "win-x64", because the enum name is
        /// lowercased. An Arm64 process on macOS yields "osx-arm64". Other OSes yield null.
        /// </summary>
        private string? GetSdkRidFromCurrentProcess()
        {
            var arch = GetProcessArchitecture();

            if ( IsOSPlatform( OSPlatform.Windows ) )
            {
                return "win-" + arch.ToString().ToLowerInvariant();
            }
            else if ( IsOSPlatform( OSPlatform.Linux ) )
            {
                return "linux-" + arch.ToString().ToLowerInvariant();
            }
            else if ( IsOSPlatform( OSPlatform.OSX ) )
            {
                return "osx-" + arch.ToString().ToLowerInvariant();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the root chosen by EnsureRuntimePlatformCompatible. It is null before that call,
        /// and also on default-CLI paths when the client gave no NetCore root.
        /// </summary>
        public string GetDotNetRoot()
        {
            return this.targetDotNetRoot;
        }

        /// <summary>
        /// Throws InvalidOperationException until EnsureRuntimePlatformCompatible has succeeded.
        /// InvokeTool depends on it for every CLI call that does not use the implicit executable.
        /// </summary>
        public virtual string GetDotNetCliCommand()
        {
            return this.targetDotNetCoreCli ?? throw new InvalidOperationException();
        }

        /// <summary>
        /// Reports the OS architecture, which can differ from the process architecture that
        /// GetSdkRidFromCurrentProcess uses.
        /// </summary>
        public virtual Architecture GetOSArchitecture()
        {
            return ArchitectureHelper.GetOSArchitecture();
        }

        /// <summary>
        /// Picks the runtime framework that drives the build: the first entry named
        /// Microsoft.NETCore.App (case-insensitive), otherwise the first entry of any name. It
        /// returns false only for an empty array.
        /// </summary>
        public bool GetPrimaryBuildRuntime( RuntimeFramework[] frameworks, out RuntimeFramework primaryRuntime )
        {
            var netCoreRuntimes = frameworks.Where( x => StringComparer.OrdinalIgnoreCase.Equals( x.Name, "Microsoft.NETCore.App" ) ).ToArray();

            if ( netCoreRuntimes.Length == 0 )
            {
                if ( frameworks.Length > 0 )
                {
                    // Required runtime was not resolved but we have some other framework version. In theory,
                    // it would have worked to use the framework. but it is clearly not the recommended usage. Also,
                    // such configuration would not be validated.
                    primaryRuntime = frameworks.FirstOrDefault();

                    return true;
                }
                else
                {
                    primaryRuntime = default;

                    return false;
                }
            }
            else
            {
                primaryRuntime = netCoreRuntimes[0];

                return true;
            }
        }

        /// <summary>
        /// Builds the NuGet framework for the primary runtime, for example net8.0 or
        /// net8.0-windows10.0.19041.0. A Windows platform part is added only for
        /// Microsoft.NETCore.App 5.0 or later on Windows when the client supplies known framework
        /// references. The platform version starts from the OS version and is reconciled with the
        /// Windows SDK reference packs the build knows. Every other case falls back to plain
        /// .NETCoreApp with the runtime's major.minor.
        /// </summary>
        public NuGetFramework ResolveNativeFramework( RuntimeFramework primaryRuntimeFramework, NuGetVersion sdkVersion )
        {
            // Sort key: x comes before y when x can consume y but not the reverse, so an ascending
            // sort puts the highest platform version first. Mutual compatibility gives 0, and
            // every other pair gives 1.
            static int CompareFrameworkCompatibility( NuGetFramework x, NuGetFramework y )
            {
                var xCompatibleWithY = DefaultCompatibilityProvider.Instance.IsCompatible( x, y );
                var yCompatibleWithX = DefaultCompatibilityProvider.Instance.IsCompatible( y, x );

                if ( xCompatibleWithY && yCompatibleWithX )
                {
                    return 0;
                }

                if ( xCompatibleWithY )
                {
                    return -1;
                }

                return 1;
            }

            if ( StringComparer.OrdinalIgnoreCase.Equals( primaryRuntimeFramework.Name, "Microsoft.NETCore.App" ) && this.IsOSPlatform( OSPlatform.Windows ) &&
                 new Version( primaryRuntimeFramework.Version.Major, primaryRuntimeFramework.Version.Minor ) >= new Version( 5, 0 ) &&
                 this.buildClient.KnownFrameworkReferences != null )
            {
                // this code works known versions, but maybe for future platforms we need to refresh the regex
                Regex osDescriptionVersionMatcher = new Regex( ".*?([0-9\\.]+).*" );

                // The regex captures the first run of digits and dots, so "Windows 10.0.22631"
                // gives "10.0.22631". A description without digits yields no usable version and
                // ends in the warning below.
                Match match = osDescriptionVersionMatcher.Match( GetOSDescription() );
                string? version = match.Groups.Count > 1 ? match.Groups[1].Value : null;

                if ( !string.IsNullOrEmpty( version ) && Version.TryParse( version, out var osVersion ) )
                {
                    // With a .NET 9 or later SDK, an OS reported as 8.1 is treated as 8.0, which
                    // still passes the 7.0, 8.0 and 8.1 check further down.
                    if ( sdkVersion.Version >= new Version( 9, 0 ) && osVersion == new Version( 8, 1 ) )
                    {
                        // Windows Version 8.1 was a special deal for the .NET 8 SDK, since Windows 8.1 is not supported by Microsoft anymore
                        osVersion = new Version( 8, 0 );
                    }

                    // The candidate pairs the runtime's major.minor with the full OS version, for
                    // example .NETCoreApp 8.0 with windows 10.0.22631.
                    var candidateNativeFramework =
                        new NuGetFramework( ".NETCoreApp", new Version( primaryRuntimeFramework.Version.Major, primaryRuntimeFramework.Version.Minor ), "windows",
                                            osVersion );

                    // Any 10.0 or higher version, including builds such as 10.0.22631, is
                    // reconciled with the Windows SDK reference packs.
                    if ( osVersion >= new Version( 10, 0 ) )
                    {
                        // Windows 10.0 is special, since it has several different versions - all have a different .NET TFM version, but all have Version 10.0
                        var windowsSdkFrameworkReferences =
                            this.buildClient.KnownFrameworkReferences
                                .Where( knownFrameworkReference =>
                                            StringComparer.OrdinalIgnoreCase.Equals( knownFrameworkReference.Value, "Microsoft.Windows.SDK.NET.Ref" ) )
                                .Where( windowsSdkReference => windowsSdkReference.Metadata.ContainsKey( "TargetFramework" ) )
                                .Select( windowsSdkReference => NuGetFramework.ParseFolder( windowsSdkReference.Metadata["TargetFramework"] ) ).ToArray();

                        // The highest reference-pack framework that the candidate can consume,
                        // meaning one whose platform version does not exceed the OS version. It is
                        // null when every pack is newer than the OS.
                        NuGetFramework? overriddenPlatformVersion =
                            windowsSdkFrameworkReferences
                                .Where( x => DefaultCompatibilityProvider.Instance.IsCompatible( candidateNativeFramework, x ) )
                                .OrderBy( x => x, Comparer<NuGetFramework>.Create( ( x, y ) => CompareFrameworkCompatibility( x, y ) ) )
                                .FirstOrDefault();

                        // The highest reference-pack framework regardless of the OS version. It is
                        // null only when no Windows SDK reference carries TargetFramework
                        // metadata.
                        var maximumAvailableFramework =
                            windowsSdkFrameworkReferences
                                .OrderBy( x => x, Comparer<NuGetFramework>.Create( ( x, y ) => CompareFrameworkCompatibility( x, y ) ) )
                                .FirstOrDefault();

                        // Example: runtime 8.0 with a 9.x SDK and no packs gives windows 8.0; the
                        // same runtime with an 8.x SDK gives windows 10.0.0.
                        if ( maximumAvailableFramework == null )
                        {
                            // Looks like the Windows Platform is not available on non Windows OS
                            // Since for NET 9 .NET 8 API surface is a subset of .NET 9, we can use .NET 8 for now.
                            if ( sdkVersion.Version >= new Version( 9, 0 ) )
                            {
                                this.buildClient.Logger.LogMessage(
                                    $"Running under Windows {osVersion}, and there are no Windows SDKs available. " +
                                    $"PostSharp may not be able to find or load some Windows-specific libraries." +
                                    $"Consider installing Windows SDK compatible with current build tools." );

                                return new NuGetFramework( ".NETCoreApp",
                                                           new Version( primaryRuntimeFramework.Version.Major, primaryRuntimeFramework.Version.Minor ),
                                                           "windows", new Version( 8, 0 ) );
                            }
                            else
                            {
                                // Best effort bet is to use Windows 10.0 - since some frameworks (i.e. VS SDK 17) mandate it.
                                return new NuGetFramework( ".NETCoreApp",
                                                           new Version( primaryRuntimeFramework.Version.Major, primaryRuntimeFramework.Version.Minor ),
                                                           "windows", new Version( 10, 0, 0 ) );
                            }
                        }
                        else if ( maximumAvailableFramework.Equals( overriddenPlatformVersion ) )
                        {
                            // Reached when the highest pack can also be used on this OS, so its
                            // exact platform version is taken.
                            return overriddenPlatformVersion;
                        }
                        else
                        {
                            // Also reached when every pack is newer than the OS and
                            // overriddenPlatformVersion is null. The newest pack then wins, and
                            // only a message, not a warning, is logged.
                            var availableWindowsSdkVersions = windowsSdkFrameworkReferences.Select( windowsSdkFrameworkReference => windowsSdkFrameworkReference.PlatformVersion ).Distinct();

                            // We don't have a perfect match
                            this.buildClient.Logger.LogMessage(
                                $"Running under Windows {osVersion}, and there are Windows SDKs higher than the OS version available. " +
                                $"PostSharp may not be able to find or load some Windows-specific libraries.  Consider upgrading your OS. " +
                                $"Installed Windows SDK versions compatible with current build tools are: {string.Join( ", ", availableWindowsSdkVersions )}" );

                            // Use the maximum SDK version available
                            return maximumAvailableFramework;
                        }
                    }
                    else if ( osVersion == new Version( 7, 0 ) || osVersion == new Version( 8, 0 ) || osVersion == new Version( 8, 1 ) )
                    {
                        // we can return the candidate, windows versions are well known and supported in PS
                        return candidateNativeFramework;
                    }
                }

                // Also logged when the version parsed but matched no branch, for example 6.1. Both
                // cases then return the plain framework below.
                this.buildClient.Logger.LogWarning(
                    $"Running under Windows, but could not detect Windows version number from OSDescription \"{this.GetOSDescription()}\". " +
                    $"PostSharp may not be able to find or load some Windows-specific libraries." );
            }

            // Returned for other framework names, non-Windows hosts, runtimes older than 5.0 and
            // builds without known framework references, for example netcoreapp3.1 or net8.0.
            return new NuGetFramework( ".NETCoreApp", new Version( primaryRuntimeFramework.Version.Major, primaryRuntimeFramework.Version.Minor ) );
        }

        /// <summary>
        /// Throws InvalidOperationException until EnsureRuntimePlatformCompatible has succeeded.
        /// </summary>
        public virtual string GetRuntimeIdentifier()
        {
            return this.targetRuntimeIdentifier ?? throw new InvalidOperationException();
        }

        /// <summary>
        /// Takes the SDK version from the client's NetCoreSdkVersion when it parses. Otherwise it
        /// runs "--version" through the bare executable name, which needs no earlier
        /// EnsureRuntimePlatformCompatible call. Returns false when the CLI call fails or neither
        /// source parses.
        /// </summary>
        public bool GetNetCoreSdkVersion( out NuGetVersion? netCoreSdkVersion, CancellationToken cancellationToken )
        {
            netCoreSdkVersion = null;

            if ( !string.IsNullOrEmpty( this.buildClient.NetCoreSdkVersion ) )
            {
                NuGetVersion.TryParse( this.buildClient.NetCoreSdkVersion, out netCoreSdkVersion );
            }

            if ( netCoreSdkVersion == null )
            {
                // Currently there are no ways to invoke dotnet to get another SDK version than the one whose dll we are building with
                // This information is filled in by the msbuild file - that outputs the version of the sdk this process depends on.
                if ( !this.RunCliCommand( "--version", out string? commandOutput, cancellationToken, useImplicitCli: true ) )
                {
                    return false;
                }

                // A failed parse leaves netCoreSdkVersion null, which the check below turns into
                // false without logging anything further.
                NuGetVersion.TryParse( commandOutput, out netCoreSdkVersion );
            }

            if ( netCoreSdkVersion == null )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Confirms that a redirected target CLI selects the same SDK version as the build. When
        /// both RIDs are equal no CLI runs; before EnsureRuntimePlatformCompatible both are null,
        /// compare equal and also return true. Otherwise "--version" runs through the target CLI.
        /// Its result must equal nativeNetCoreSdkVersion: a win-x86 CLI resolving 8.0.204 while the
        /// build uses 8.0.300 fails.
        /// </summary>
        public bool EnsureTargetNetCoreSdkInstalled( NuGetVersion nativeNetCoreSdkVersion, CancellationToken cancellationToken )
        {
            if ( StringComparer.OrdinalIgnoreCase.Equals( this.sdkRuntimeIdentifier, this.targetRuntimeIdentifier ) )
            {
                // If the running dotnet cli was used to spawn this process, we know it has a sdk compatible version
                return true;
            }
            else
            {
                if ( !this.RunCliCommand( "--version", out string? commandOutput, cancellationToken ) )
                {
                    this.buildClient.Logger.LogError( $"Unexpected error. .NET CLI ({this.targetRuntimeIdentifier}) not installed." );

                    return false;
                }

                // Output that does not parse leaves targetRuntimeSdkVersion null, which never
                // equals a real version and so ends in the error below.
                NuGetVersion.TryParse( commandOutput, out var targetRuntimeSdkVersion );

                if ( targetRuntimeSdkVersion != nativeNetCoreSdkVersion )
                {
                    this.buildClient.Logger.LogError(
                        $"The build targets {this.targetRuntimeIdentifier} platform and uses .NET SDK ({this.sdkRuntimeIdentifier}) {nativeNetCoreSdkVersion}, " +
                        $"but platform specific .NET CLI ({this.targetRuntimeIdentifier}) selects .NET SDK ({this.targetRuntimeIdentifier}) {targetRuntimeSdkVersion}. " +
                        $"Make change your 'global.json' or install/uninstall .NET SDKs so that .NET CLI ({this.sdkRuntimeIdentifier}) and .NET CLI" +
                        $" ({this.targetRuntimeIdentifier}) selects the the same version of .NET SDK (use '--version' argument in the project directory)." );

                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Rejects SDKs below the minimum with an error. Above that it only warns, and only when
        /// the client has not disabled the warning, for pre-release SDKs and for a major.minor
        /// beyond the maximum. The patch level is ignored: if the maximum were 8.0, SDK 8.0.400
        /// would pass silently while 8.1.100 and 9.0.100 would warn. A too-new SDK never makes it
        /// return false.
        /// </summary>
        public bool EnsureSdkCompatible( NuGetVersion netCoreSdkVersion )
        {
            string GetVersionRangeMessage()
            {
                // The same range text is appended to the error and to both warnings.
                return $"Supported SDK versions are {NetCoreConstants.MinimumSupportedSdkVersion} to {NetCoreConstants.MaximumSupportedSdkMinorVersion} (any revision).";
            }

            if ( netCoreSdkVersion < NetCoreConstants.MinimumSupportedSdkVersion )
            {
                this.buildClient.Logger.LogError(
                    $"Detected .NET SDK {netCoreSdkVersion.ToNormalizedString()}. " + "This SDK version is not supported by this version of PostSharp. " +
                    GetVersionRangeMessage() );

                return false;
            }

            if ( !this.buildClient.UnsupportedSdkWarningDisabled )
            {
                // Pre-release is tested first, so a pre-release beyond the maximum gets only the
                // pre-release warning.
                if ( netCoreSdkVersion.IsPrerelease )
                {
                    this.buildClient.Logger.LogWarning(
                        $"Detected .NET SDK {netCoreSdkVersion.ToNormalizedString()}. " +
                        "This SDK is a pre-release version and is not supported by PostSharp. Using it may result in a build failure. " + GetVersionRangeMessage() );
                }
                else if ( netCoreSdkVersion.Major > NetCoreConstants.MaximumSupportedSdkMinorVersion.Major ||
                          netCoreSdkVersion.Major == NetCoreConstants.MaximumSupportedSdkMinorVersion.Major &&
                          netCoreSdkVersion.Minor > NetCoreConstants.MaximumSupportedSdkMinorVersion.Minor )
                {
                    this.buildClient.Logger.LogWarning(
                        $"Detected .NET SDK {netCoreSdkVersion.ToNormalizedString()}. " +
                        "This SDK version was not tested on this version of PostSharp. Using it may result in a build failure. " + GetVersionRangeMessage() );
                }
            }

            return true;
        }

        /// <summary>
        /// Warns once for each listed maximum framework of the same family that the target exceeds,
        /// then rejects any platform other than Windows (case-insensitive). A net8.0-android target
        /// fails, while net8.0-windows and net8.0 pass. Only the platform check can return false.
        /// </summary>
        public bool EnsureTargetFrameworkCompatible( NuGetFramework targetFramework )
        {
            if ( !this.buildClient.UnsupportedSdkWarningDisabled )
            {
                foreach ( NuGetFramework maxFramework in NetCoreConstants.MaximumSupportedFrameworks )
                {
                    if ( maxFramework.Framework == targetFramework.Framework && targetFramework.Version > maxFramework.Version )
                    {
                        this.buildClient.Logger.LogWarning(
                            $"Target framework {targetFramework.GetShortFolderName()} is not supported by this version of PostSharp. The build may fail. The latest supported version of this framework is {maxFramework.GetShortFolderName()}." );
                    }
                }
            }

            if ( !string.IsNullOrEmpty( targetFramework.Platform ) && !StringComparer.OrdinalIgnoreCase.Equals( targetFramework.Platform, "Windows" ) )
            {
                this.buildClient.Logger.LogError(
                    $"Target framework platform \"{targetFramework.Platform}\" of target framework \"{targetFramework.GetShortFolderName()}\" " +
                    $"is not supported by this version of PostSharp. Code using PostSharp's aspects should be compiled as a part of .NET Standard project and then referenced " +
                    $"by the platform-specific project (see https://www.vendor.example/links/xamarin-support for more information)." );

                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the client's SDK directory as given when it is set. Otherwise it looks up the exact
        /// version in the cached --list-sdks result: a version not listed fails with an error, and
        /// a listed folder that no longer exists fails with a warning.
        /// </summary>
        public bool GetNetCoreSdkDirectory( NuGetVersion netCoreSdkVersion, out string? netCoreSdkDirectory, CancellationToken cancellationToken )
        {
            netCoreSdkDirectory = null;

            if ( !string.IsNullOrEmpty( this.buildClient.NetCoreSdkDirectory ) )
            {
                netCoreSdkDirectory = this.buildClient.NetCoreSdkDirectory;

                return true;
            }

            // Fills the shared SDK cache on first use, running the CLI through
            // GetDotNetCliCommand, so the runtime platform must already be initialized.
            if ( !this.ReadInstalledSdkVersions( cancellationToken ) )
            {
                return false;
            }

            // Read through the virtual accessor, so an override can supply a different cache than
            // the static field.
            var sharedState = this.GetSharedState();

            if ( !sharedState.InstalledSdkVersions.TryGetValue( netCoreSdkVersion, out CliSdkVersionInfo sdk ) )
            {
                this.buildClient.Logger.LogError( $"Could not detect .NET SDK directory for version {netCoreSdkVersion}." );

                return false;
            }

            netCoreSdkDirectory = sdk.Directory;

            if ( !this.DirectoryExists( netCoreSdkDirectory ) )
            {
                this.buildClient.Logger.LogWarning( $"Detected .NET SDK directory for version {netCoreSdkVersion} does not exist: \"{netCoreSdkDirectory}\"" );

                return false;
            }

            return true;
        }

        /// <summary>
        /// Collects the shared runtime framework names the build needs from the project's framework
        /// references. Each reference is matched by name against the known framework references
        /// whose TargetFramework is compatible with the build's in either direction. Its
        /// RuntimeFrameworkName is taken unless RuntimePackAlwaysCopyLocal is "true". The method
        /// always returns true.
        /// </summary>
        public bool GetRuntimeFrameworkNames( out string[] runtimeFrameworkNames )
        {
            if ( this.buildClient.FrameworkReferences != null )
            {
                List<string> runtimeFrameworkNamesList = new();
                // Parses the client's TargetFramework, for example "net8.0-windows", once for all
                // comparisons below.
                NuGetFramework buildFramework = NuGetFramework.Parse( this.buildClient.TargetFramework );

                // Find all the runtime framework names
                foreach ( Item frameworkReference in this.buildClient.FrameworkReferences )
                {
                    Item? bestKnownFrameworkReference = null;
                    NuGetFramework? bestKnownFrameworkReferenceFramework = null;

                    // Precondition: KnownFrameworkReferences must be non-null whenever
                    // FrameworkReferences is, or this loop throws a NullReferenceException.
                    foreach ( Item knownFrameworkReference in this.buildClient.KnownFrameworkReferences! )
                    {
                        if ( StringComparer.OrdinalIgnoreCase.Equals( frameworkReference.Value, knownFrameworkReference.Value ) &&
                             knownFrameworkReference.Metadata.TryGetValue( "TargetFramework", out string? targetFramework ) )
                        {
                            NuGetFramework knownReferenceFramework = NuGetFramework.Parse( targetFramework );

                            if ( DefaultCompatibilityProvider.Instance.IsCompatible( knownReferenceFramework, buildFramework ) ||
                                 DefaultCompatibilityProvider.Instance.IsCompatible( buildFramework, knownReferenceFramework ) )
                            {
                                // Keeps the first candidate, then replaces it with any later one
                                // that can consume it. Under a net8.0 build, entries for net6.0
                                // and then net8.0 end with the net8.0 entry.
                                if ( bestKnownFrameworkReference == null ||
                                     DefaultCompatibilityProvider.Instance.IsCompatible( knownReferenceFramework, bestKnownFrameworkReferenceFramework ) )
                                {
                                    bestKnownFrameworkReference = knownFrameworkReference;
                                    bestKnownFrameworkReferenceFramework = knownReferenceFramework;
                                }
                            }
                        }
                    }

                    if ( bestKnownFrameworkReference != null )
                    {
                        string? frameworkName = bestKnownFrameworkReference.Metadata.ContainsKey( "RuntimeFrameworkName" )
                            ? bestKnownFrameworkReference.Metadata["RuntimeFrameworkName"]
                            : null;
                        string? copyLocal = bestKnownFrameworkReference.Metadata.ContainsKey( "RuntimePackAlwaysCopyLocal" )
                            ? bestKnownFrameworkReference.Metadata["RuntimePackAlwaysCopyLocal"]
                            : null;

                        // Entries without a runtime name are skipped, and so are packs marked
                        // RuntimePackAlwaysCopyLocal.
                        if ( frameworkName != null && !StringComparer.OrdinalIgnoreCase.Equals( copyLocal, "true" ) )
                        {
                            runtimeFrameworkNamesList.Add( frameworkName );
                        }
                    }
                }

                // If the core framework is absent, the result becomes that single name, dropping
                // every other name collected above.
                if ( !runtimeFrameworkNamesList.Where( x => StringComparer.OrdinalIgnoreCase.Equals( x, "Microsoft.NETCore.App" ) ).Any() )
                {
                    // This should never happen since Microsoft.NETCore.App.Ref is always a framework reference
                    // explicit inserted by the compiler or brought in via Microsoft's Windows Platform package (as a 
                    // transitive dependency)
                    runtimeFrameworkNames = new[] { "Microsoft.NETCore.App" };

                    return true;
                }

                // Distinct uses the default case-sensitive string comparison, so names differing
                // only in case are both kept.
                runtimeFrameworkNames = runtimeFrameworkNamesList.Distinct().ToArray();

                return true;
            }
            else
            {
                // Legacy .NET Core 3.1, we really only need the Microsoft.NETCore.App
                runtimeFrameworkNames = new[] { "Microsoft.NETCore.App" };

                return true;
            }
        }

        /// <summary>
        /// Resolves each name in order through the single-name overload and stops at the first
        /// failure, leaving runtimeFrameworks null. The roll-forward result comes from the first
        /// resolved framework unless Microsoft.NETCore.App is among them, in which case its value
        /// wins.
        /// </summary>
        public bool GetRuntimeFrameworkVersion(
            NuGetVersion netCoreSdkVersion,
            string[] runtimeFrameworkNames,
            out RuntimeFramework[] runtimeFrameworks,
            out NetCoreRollForwardKind? rollForwardBehavior,
            CancellationToken cancellationToken )
        {
            var runtimeFrameworkList = new List<RuntimeFramework>();

            rollForwardBehavior = null;
            runtimeFrameworks = default!;

            foreach ( var runtimeFrameworkName in runtimeFrameworkNames )
            {
                if ( this.GetRuntimeFrameworkVersion( netCoreSdkVersion, runtimeFrameworkName, out RuntimeFramework? runtimeFramework, out NetCoreRollForwardKind? rfb,
                         cancellationToken ) )
                {
                    // runtimeFramework is always set when the single-name overload returns true.
                    runtimeFrameworkList.Add( runtimeFramework!.Value );

                    // The name check here is exact and case-sensitive, unlike the case-insensitive
                    // comparisons elsewhere.
                    if ( rollForwardBehavior == null || runtimeFrameworkName == "Microsoft.NETCore.App" )

                    {
                        rollForwardBehavior = rfb;
                    }
                }
                else
                {
                    return false;
                }
            }

            runtimeFrameworks = runtimeFrameworkList.ToArray();

            return true;
        }

        /// <summary>
        /// Picks the runtime version of one shared framework and the roll-forward policy to go with
        /// it. A ToolsRuntimeVersion from the client overrides everything and always disables
        /// roll-forward. Otherwise the version comes from the SDK's runtimeconfig or from the SDK
        /// version itself, with Minor or Disable depending on the branch. The choice must exist in
        /// the cached --list-runtimes result, which supplies its directory.
        /// </summary>
        internal bool GetRuntimeFrameworkVersion(
            NuGetVersion netCoreSdkVersion, string runtimeFrameworkName, out RuntimeFramework? runtimeFramework,
            out NetCoreRollForwardKind? rollForwardBehavior, CancellationToken cancellationToken )
        {
            runtimeFramework = default;
            NuGetVersion? selectedRuntimeVersion = null;
            rollForwardBehavior = default;

            this.buildClient.Logger.LogVerbose( $"Detecting a suitable {runtimeFrameworkName} runtime version to execute PostSharp." );

            // Fills the shared runtime cache on first use; later calls reuse it without running
            // the CLI.
            if ( !this.ReadInstalledRuntimeVersions( cancellationToken ) )
            {
                return false;
            }

            var sharedState = this.GetSharedState();

            if ( !string.IsNullOrEmpty( this.buildClient.ToolsRuntimeVersion ) )
            {
                // Only the core framework logs the override, although the override applies to
                // every framework name resolved.
                if ( StringComparer.OrdinalIgnoreCase.Equals( runtimeFrameworkName, "Microsoft.NETCore.App" ) )
                {
                    this.buildClient.Logger.LogMessage( "User runtime version override: {0}.", this.buildClient.ToolsRuntimeVersion );
                }

                if ( !NuGetVersion.TryParse( this.buildClient.ToolsRuntimeVersion, out var userOverriddenVersion ) )
                {
                    this.buildClient.Logger.LogError(
                        "Invalid value \"{0}\" of the ToolsRuntimeVersion property: Unable to parse.", this.buildClient.ToolsRuntimeVersion );

                    return false;
                }

                // Counts dots in the raw text to tell how specific the override is: "8" has 0,
                // "8.0" has 1, "8.0.11" has 2.
                var components = this.buildClient.ToolsRuntimeVersion!.Count( c => c == '.' );

                // With fewer than two dots and no pre-release label, the override fixes the major,
                // and also the minor when one dot is present. It takes the stable installed match
                // at or above the minimum runtime that appears last in the listing (highest
                // Order). Example: "8.0" with 8.0.4 and then 8.0.11 listed selects 8.0.11.
                if ( components < 2 && string.IsNullOrEmpty( userOverriddenVersion.Release ) )
                {
                    var bestRuntimeMatchVersion =
                        sharedState.InstalledRuntimeFrameworks.Values
                                   .Where( v => v.Name == runtimeFrameworkName )
                                   .Where( v =>
                                               v.Version.Major == userOverriddenVersion.Major && ( components == 0 ||
                                                                                                   v.Version.Minor == userOverriddenVersion.Minor ) )
                                   .Where( v => !v.Version.IsPrerelease )
                                   .Where( v => v.Version >= NetCoreConstants.MinimumSupportedRuntimeVersion )
                                   .OrderByDescending( v => v.Order )
                                   .Select( v => v.Version )
                                   .FirstOrDefault();

                    if ( bestRuntimeMatchVersion == null )
                    {
                        this.buildClient.Logger.LogError(
                            $"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: " +
                            $"No matching version equals or above {NetCoreConstants.MinimumSupportedRuntimeVersion} is installed. Please install a compatible runtime and restart Visual Studio." );

                        return false;
                    }
                    else
                    {
                        selectedRuntimeVersion = bestRuntimeMatchVersion;
                        rollForwardBehavior = NetCoreRollForwardKind.Disable;
                        this.buildClient.Logger.LogVerbose( "Selecting the highest available minor version: {0}.", selectedRuntimeVersion );
                    }
                }
                else if ( !string.IsNullOrEmpty( userOverriddenVersion.Release ) )
                {
                    // Preview version
                    if ( !sharedState.InstalledRuntimeFrameworks.ContainsKey( (runtimeFrameworkName, userOverriddenVersion) ) )
                    {
                        // A pre-release override that is not installed exactly is an error for the
                        // core framework; other frameworks fall back to the nearest version below.
                        if ( StringComparer.OrdinalIgnoreCase.Equals( runtimeFrameworkName, "Microsoft.NETCore.App" ) )
                        {
                            this.buildClient.Logger.LogError(
                                $"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: " +
                                $"No matching {runtimeFrameworkName} runtime version is installed. Please install the specified runtime version and restart Visual Studio." );

                            return false;
                        }
                        else
                        {
                            // This happens sometimes with .targets being version of PostSharp (3.1.0 in example), but the actual dll is of a lower version (3.0.14 in example)
                            var bestRuntimeMatchVersion =
                                sharedState.InstalledRuntimeFrameworks.Values
                                           .Where( v => v.Name == runtimeFrameworkName )
                                           .Where( v =>
                                                       v.Version.Major == userOverriddenVersion.Major && v.Version.Minor == userOverriddenVersion.Minor )
                                           .Where( v => v.Version >= userOverriddenVersion )
                                           .OrderBy( v => v.Order )
                                           .Select( v => v.Version )
                                           .FirstOrDefault();

                            // The fallback keeps the same major.minor at or above the override,
                            // without excluding pre-releases, and takes the match listed first
                            // (lowest Order). For example, 8.0.0-preview.3 requested with
                            // 8.0.0-preview.4 and 8.0.1 listed in that order selects preview.4.
                            if ( bestRuntimeMatchVersion == null )
                            {
                                this.buildClient.Logger.LogError(
                                    $"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: " +
                                    $"No matching {runtimeFrameworkName} runtime version is installed. Please install the specified runtime version and restart Visual Studio." );

                                return false;
                            }

                            this.buildClient.Logger.LogVerbose( "Selecting the higher preview version: {0}.", bestRuntimeMatchVersion );
                            selectedRuntimeVersion = bestRuntimeMatchVersion;
                            rollForwardBehavior = NetCoreRollForwardKind.Disable;
                        }
                    }
                    else
                    {
                        // An exactly installed pre-release override is used as it stands.
                        this.buildClient.Logger.LogVerbose( "Selecting the exact preview version: {0}.", userOverriddenVersion );
                        selectedRuntimeVersion = userOverriddenVersion;
                        rollForwardBehavior = NetCoreRollForwardKind.Disable;
                    }
                }
                else
                {
                    // A full stable version such as "8.0.11" must be at or above the minimum and
                    // installed exactly; no nearby version is tried.
                    if ( userOverriddenVersion < NetCoreConstants.MinimumSupportedRuntimeVersion )
                    {
                        this.buildClient.Logger.LogError(
                            $"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: " +
                            $"PostSharp supports only version {NetCoreConstants.MinimumSupportedRuntimeVersion} or above." );

                        return false;
                    }

                    if ( !sharedState.InstalledRuntimeFrameworks.ContainsKey( (runtimeFrameworkName, userOverriddenVersion) ) )
                    {
                        this.buildClient.Logger.LogError(
                            $"Invalid value \"{this.buildClient.ToolsRuntimeVersion}\" of the ToolsRuntimeVersion property: The specified runtime version is not installed. Please install the runtime, then restart Visual Studio." );

                        return false;
                    }

                    this.buildClient.Logger.LogVerbose( "Selecting the exact version: {0}.", userOverriddenVersion );
                    selectedRuntimeVersion = userOverriddenVersion;
                    rollForwardBehavior = NetCoreRollForwardKind.Disable;
                }
            }
            else
            {
                // Without an override, the expected runtime comes from the SDK's runtimeconfig
                // when that can be read.
                NuGetVersion? sdkRuntimeVersion = null;

                /* Option 3: Read the highest bundled minor+revision version from SDK
                 *
                 * It is Microsoft's recommendation not to bundle the full version of the .NET Core runtime with apps, but rather to use compatible versions.
                 * We should prefer compatible version with the specific SDK that is targeted hereby the highest minor version goes to the highest patch
                 * version of the latest runtime. For example:
                 *
                 * .NET Core SDK 3.1.100 --> Bundles Microsoft.NETCore.App 3.1.0
                 * .NET Core SDK 3.1.200 --> Bundles Microsoft.NETCore.App 3.1.5
                 */
                sdkRuntimeVersion = DetectSdkRuntimeVersion( netCoreSdkVersion, runtimeFrameworkName, cancellationToken );

                // DetectSdkRuntimeVersion returns the core framework's version even when another
                // framework name is being resolved. That version is matched against runtimes of
                // runtimeFrameworkName by major, minor and patch.
                if ( sdkRuntimeVersion != null )
                {
                    // The expected major+minor version is known. Look for a higher patch version that is also installed.
                    if ( !netCoreSdkVersion.IsPrerelease )
                    {
                        // Stable dotnet SDK
                        this.buildClient.Logger.LogDiagnosticMessage(
                            $"Searching for the latest {runtimeFrameworkName} runtime patch compatible with SDK {netCoreSdkVersion}. Minimum runtime version is {sdkRuntimeVersion}." );

                        // Stable SDK: among stable runtimes with the expected major.minor and a
                        // patch no lower than expected, takes the one listed last. Expected 8.0.5
                        // with 8.0.2, 8.0.5 and 8.0.11 listed gives 8.0.11 with Minor
                        // roll-forward; with only 8.0.2 installed, the error below is logged.
                        var bestRuntimeVersion =
                            sharedState.InstalledRuntimeFrameworks.Values
                                       .Where( v => v.Name == runtimeFrameworkName )
                                       .OrderByDescending( v => v.Order )
                                       .Select( v => v.Version )
                                       .Where( v => !v.IsPrerelease )
                                       .Where( v => v.Major == sdkRuntimeVersion.Major &&
                                                    v.Minor == sdkRuntimeVersion.Minor &&
                                                    v.Patch >= sdkRuntimeVersion.Patch ).FirstOrDefault();

                        if ( bestRuntimeVersion != null )
                        {
                            selectedRuntimeVersion = bestRuntimeVersion;
                            this.buildClient.Logger.LogDiagnosticMessage( "Detected SDK runtime version's latest patch: {0}.", selectedRuntimeVersion );
                            rollForwardBehavior = NetCoreRollForwardKind.Minor;
                        }
                        else
                        {
                            this.buildClient.Logger.LogError(
                                $"Could not find any {runtimeFrameworkName} runtime compatible with SDK {netCoreSdkVersion}." );

                            return false;
                        }
                    }
                    else
                    {
                        // Prerelease dotnet SDK
                        this.buildClient.Logger.LogDiagnosticMessage(
                            $"Searching for preview runtime version compatible with SDK {netCoreSdkVersion}. Required version is {sdkRuntimeVersion}." );

                        // Note how we do not roll forward to future patch version - because the advice is to keep Runtime and SDK
                        // in sync, but only within each respective preview build ranges.
                        if ( sharedState.InstalledRuntimeFrameworks.ContainsKey( (runtimeFrameworkName, sdkRuntimeVersion) ) )
                        {
                            // An exactly installed preview keeps SDK and runtime identical, so
                            // roll-forward is disabled.
                            selectedRuntimeVersion = sdkRuntimeVersion;
                            this.buildClient.Logger.LogDiagnosticMessage( "Detected preview SDK exact runtime version: {0}.", selectedRuntimeVersion );
                            rollForwardBehavior = NetCoreRollForwardKind.Disable;
                        }
                        else
                        {
                            // However, we do still allow a roll-forward capable match because if there are newer versions they
                            // should either be compatible or could only have been installed via the 'untested installation' feature.

                            // Prefer patch version match, over preview match
                            // Example dotnet runtimeconfig.json: "version": "6.0.0-preview.6.21314.3", this was not present in site
                            // https://github.com/dotnet/core/blob/release/6.0/release-notes/6.0/VERSIONS.md - 6.0.0-preview.6 says 6.0.0-preview.6.21303.3
                            // Installing https://dotnet.microsoft.com/en-us/download/dotnet/thank-you/runtime-6.0.0-preview.6-windows-x64-installer
                            // Ended up with 6.0.0-preview.6.21303.3 version with this command line. Notice how one has 6.0.1... and the other 6.0.0...
                            // dotnet --list-sdks
                            //   6.0.100-preview.6.21322.13 [C:\Program Files\dotnet\sdk]
                            // dotnet --list-runtimes
                            //  Microsoft.AspNetCore.App 5.0.9 [C:\Program Files\dotnet\shared\Microsoft.AspNetCore.App]
                            //  Microsoft.AspNetCore.App 6.0.0-preview.6.21303.3 [C:\Program Files\dotnet\shared\Microsoft.AspNetCore.App]
                            //  Microsoft.NETCore.App 5.0.8 [C:\Program Files\dotnet\shared\Microsoft.NETCore.App]
                            //  Microsoft.NETCore.App 6.0.0-preview.6.21303.3 [C:\Program Files\dotnet\shared\Microsoft.NETCore.App]
                            //  Microsoft.WindowsDesktop.App 5.0.9 [C:\Program Files\dotnet\shared\Microsoft.WindowsDesktop.App]
                            //  Microsoft.WindowsDesktop.App 6.0.0-preview.6.21303.3 [C:\Program Files\dotnet\shared\Microsoft.WindowsDesktop.App]
                            var sdkRuntimeReleaseLabels = sdkRuntimeVersion.ReleaseLabels.ToArray();
                            // Matches the same major.minor and the first two release labels, such
                            // as "preview" and "6", ignoring the build numbers after them.
                            // Candidates need at least two labels, and the one listed last wins.
                            var bestRuntimeVersion =
                                sharedState.InstalledRuntimeFrameworks.Values
                                           .Where( v => v.Name == runtimeFrameworkName )
                                           .OrderByDescending( v => v.Order )
                                           .Select( v => (Version: v.Version, ReleaseLabels: v.Version.ReleaseLabels.ToArray()) )
                                           .Where( v => v.Version.IsPrerelease && v.ReleaseLabels.Length >= 2 ) // 'preview' and preview number
                                           .Where( v => v.Version.Major == sdkRuntimeVersion.Major &&
                                                        v.Version.Minor == sdkRuntimeVersion.Minor &&
                                                        v.ReleaseLabels[0] == sdkRuntimeReleaseLabels[0] &&
                                                        v.ReleaseLabels[1] == sdkRuntimeReleaseLabels[1] )
                                           .Select( v => v.Version ).FirstOrDefault();

                            if ( bestRuntimeVersion != null )
                            {
                                selectedRuntimeVersion = bestRuntimeVersion;
                                this.buildClient.Logger.LogDiagnosticMessage( "Detected close version to preview SDK runtime version: {0}.", selectedRuntimeVersion );
                                rollForwardBehavior = NetCoreRollForwardKind.Disable;
                            }
                            else
                            {
                                this.buildClient.Logger.LogError( $"Could not find preview runtime compatible with SDK {netCoreSdkVersion}." );

                                return false;
                            }
                        }
                    }
                }
                else if ( !netCoreSdkVersion.IsPrerelease )
                {
                    // The expected major+minor version is not known. Look for latest version installed.
                    var bestRuntimeVersion =
                        sharedState.InstalledRuntimeFrameworks.Values
                                   .Where( v => v.Name == runtimeFrameworkName )
                                   .OrderByDescending( v => v.Order )
                                   .Select( v => v.Version )
                                   .Where( v => !v.IsPrerelease )
                                   .Where( v => v.Major == netCoreSdkVersion.Major && v.Minor >= netCoreSdkVersion.Minor ).FirstOrDefault();

                    // No runtimeconfig value and a stable SDK: takes the last-listed stable
                    // runtime whose major equals the SDK's and whose minor is at least the SDK's.
                    // SDK 8.0.303 therefore accepts 8.0.x or 8.1.x runtimes, but never 9.0.x.
                    if ( bestRuntimeVersion != null )
                    {
                        selectedRuntimeVersion = bestRuntimeVersion;
                        this.buildClient.Logger.LogDiagnosticMessage( "Detected SDK runtime version's latest patch: {0}.", selectedRuntimeVersion );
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
                    // Find the highest latest preview
                    var bestRuntimeVersion =
                        sharedState.InstalledRuntimeFrameworks.Values
                                   .Where( v => v.Name == runtimeFrameworkName )
                                   .OrderByDescending( v => v.Order )
                                   .Select( v => v.Version )
                                   .Where( v => v.IsPrerelease )
                                   .Where( v => v.Major == netCoreSdkVersion.Major &&
                                                v.Minor == netCoreSdkVersion.Minor ).FirstOrDefault();

                    // Pre-release SDK without a runtimeconfig value: takes the last-listed
                    // pre-release runtime of the same major.minor, with Minor roll-forward, unlike
                    // the runtimeconfig preview paths, which disable it.
                    if ( bestRuntimeVersion != null )
                    {
                        selectedRuntimeVersion = bestRuntimeVersion;
                        this.buildClient.Logger.LogDiagnosticMessage( "Detected SDK runtime version's latest preview: {0}.", bestRuntimeVersion );
                        rollForwardBehavior = NetCoreRollForwardKind.Minor;
                    }
                    else
                    {
                        this.buildClient.Logger.LogError( $"Could detect preview runtime compatible with SDK {netCoreSdkVersion}." );

                        return false;
                    }
                }
            }

            if ( selectedRuntimeVersion == null )
            {
                this.buildClient.Logger.LogError( $"Could not detect runtime for sdk {netCoreSdkVersion}." );

                return false;
            }

            // The directory returned is the one recorded from the --list-runtimes line, meaning
            // the listed folder joined with the version.
            if ( !sharedState.InstalledRuntimeFrameworks.TryGetValue( (runtimeFrameworkName, selectedRuntimeVersion), out var cliRuntimeFramework ) )
            {
                this.buildClient.Logger.LogError( $"Could not detect directory for selected {runtimeFrameworkName} runtime version {selectedRuntimeVersion}." );

                return false;
            }

            this.buildClient.Logger.LogDiagnosticMessage(
                $"Using runtime version {selectedRuntimeVersion} in directory {cliRuntimeFramework.Directory}. Rollforward behavior: {rollForwardBehavior}" );

            runtimeFramework = new RuntimeFramework( runtimeFrameworkName, selectedRuntimeVersion, cliRuntimeFramework.Directory );

            return true;
        }

        /// <summary>
        /// Queries the .runtimeconfig.json of the selected SDK, where the SDK normally expects a specific Runtime version. If we have
        /// enabled roll-forward behavior as configured on this resolver, the expected runtime is an expectation and not a hard requirement.
        /// </summary>
        private NuGetVersion? DetectSdkRuntimeVersion( NuGetVersion netCoreSdkVersion, string runtimeFrameworkName, CancellationToken cancellationToken )
        {
            // Needs the SDK directory, which may run --list-sdks. Any failure along the way
            // returns null, including a runtimeconfig that names a different framework, and the
            // caller then falls back to matching by SDK version.
            if ( this.GetNetCoreSdkDirectory( netCoreSdkVersion, out string? netCoreSdkDirectory, cancellationToken ) )
            {
                string runtimeConfigJsonPath = Path.Combine( netCoreSdkDirectory!, "dotnet.runtimeconfig.json" );

                if ( this.FileExists( runtimeConfigJsonPath ) )
                {
                    // JToken.Parse throws on malformed JSON, while the null-conditional chain
                    // turns any missing level into null.
                    var runtimeConfigJson = JToken.Parse( this.FileReadAllText( runtimeConfigJsonPath ) );
                    var expectedFrameworkName = runtimeConfigJson?["runtimeOptions"]?["framework"]?["name"]?.Value<string>();
                    var expectedRuntimeVersion = runtimeConfigJson?["runtimeOptions"]?["framework"]?["version"]?.Value<string>();

                    this.buildClient.Logger.LogDiagnosticMessage( "SDK runtime framework string: {0}.", expectedFrameworkName );
                    this.buildClient.Logger.LogDiagnosticMessage( "SDK runtime version string: {0}.", expectedRuntimeVersion );

                    // Only the core framework's version is accepted, whatever runtimeFrameworkName
                    // the caller is resolving.
                    if ( expectedFrameworkName == "Microsoft.NETCore.App" && expectedRuntimeVersion != null &&
                         NuGetVersion.TryParse( expectedRuntimeVersion, out var parsedSdkRuntimeVersion ) )
                    {
                        return parsedSdkRuntimeVersion;
                    }
                }
                else
                {
                    this.buildClient.Logger.LogDiagnosticMessage( $"SDK runtimeconfig.json does not exist: {runtimeConfigJsonPath}" );
                }
            }
            else
            {
                this.buildClient.Logger.LogDiagnosticMessage( $"Failed to determine SDK directory." );
            }

            return null;
        }

        /// <summary>
        /// Runs the CLI with one argument string. useImplicitCli uses the bare executable name;
        /// otherwise GetDotNetCliCommand supplies the resolved path and throws if
        /// EnsureRuntimePlatformCompatible has not succeeded. COREHOST_TRACE, the .NET host's trace
        /// switch, is passed as "0", which keeps host tracing out of the text that callers parse.
        /// </summary>
        protected virtual bool InvokeTool( string command, out int exitCode, out string? commandOutput, CancellationToken cancellationToken,
                                           bool useImplicitCli = false )
        {
            return ToolInvocationHelper.InvokeTool(
                buildClient.Logger,
                useImplicitCli ? NetCoreConstants.DotNetCliExecutable : this.GetDotNetCliCommand(),
                command,
                null,
                out exitCode,
                out commandOutput,
                ("COREHOST_TRACE", "0"));
        }

        /// <summary>
        /// Virtual, so an override can supply its own cache instead of the process-wide static one.
        /// </summary>
        protected virtual SharedState GetSharedState()
        {
            return sharedState;
        }

        /// <summary>
        /// File system access goes through these virtual members so it can be replaced together
        /// with the platform seams above.
        /// </summary>
        public virtual bool DirectoryExists( string path ) => Directory.Exists( path );

        public virtual bool FileExists( string path ) => File.Exists( path );

        public virtual string FileReadAllText( string path ) => File.ReadAllText( path );

        /// <summary>
        /// One parsed --list-sdks entry: the version, the SDK folder (the listed directory joined
        /// with the version) and its position among the entries kept.
        /// </summary>
        protected struct CliSdkVersionInfo
        {
            public readonly NuGetVersion Version;
            public readonly string Directory;

            // The order of the sdk location
            public readonly int Order;

            public CliSdkVersionInfo( NuGetVersion version, string directory, int order )
            {
                this.Version = version;
                this.Directory = directory;
                this.Order = order;
            }
        }

        /// <summary>
        /// One parsed --list-runtimes entry. Several version choosers rank entries by Order, the
        /// listing position, rather than by version number.
        /// </summary>
        public struct CliRuntimeFrameworkInfo
        {
            public readonly string Name;
            public readonly NuGetVersion Version;
            public readonly string Directory;

            // The order of the install location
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
        /// Runs one CLI command and turns each failure into a logged error and false: a non-success
        /// result from InvokeTool, the launch error caught below, or empty or whitespace-only
        /// output.
        /// </summary>
        private bool RunCliCommand( string command, out string? commandOutput, CancellationToken cancellationToken, bool useImplicitCli = false )
        {
            commandOutput = null;

            try
            {
                if ( !this.InvokeTool( command, out var exitCode, out commandOutput, cancellationToken, useImplicitCli ) )
                {
                    // Exit code 1 is reported as the CLI lacking the argument, and the message
                    // names --list-runtimes whatever command actually ran.
                    if ( exitCode == 1 )
                    {
                        this.buildClient.Logger.LogError( $"The version of dotnet.exe installed on your computer does not support the {{0}} argument. Please install .NET SDK {NetCoreConstants.MinimumSupportedSdkVersion} or later.",
                                           "--list-runtimes" );

                        // There's a serious chance this is an older (1.0) version of .NET Core that doesn't support the list-runtimes argument, since this argument was added in .NET core 1.1.0 and so we can't detect it.
                        return false;
                    }

                    this.buildClient.Logger.LogError( "Invocation of \"{0} {1}\" failed with exit code {2}. Tool output:\n{3}", this.GetDotNetCliCommand(), command,
                                       exitCode, commandOutput );

                    return false;
                }
            }
            catch ( Win32Exception e ) when ( e.ErrorCode == unchecked( (int) 0x80004005 ) )
            {
                // Only this error code is caught, and the message treats it as the dotnet
                // executable not being found; other launch failures propagate to the caller.
                this.buildClient.Logger.LogError( $".NET SDK is not installed on your computer or the current value of PATH environment values does not contain .NET SDK directory. Please install .NET SDK {NetCoreConstants.MinimumSupportedSdkVersion} or later." );

                return false;
            }

            // A successful run with no output still counts as failure, since every caller parses
            // the text.
            if ( string.IsNullOrWhiteSpace( commandOutput ) )
            {
                this.buildClient.Logger.LogError( "\"{0} {1}\" did not return any output.", this.GetDotNetCliCommand(), command );

                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses "dotnet --list-sdks" into the shared cache. The result flag is set only after a
        /// successful run, so a failed run is retried on the next call.
        /// </summary>
        private bool ReadInstalledSdkVersions( CancellationToken cancellationToken )
        {
            var sharedState = this.GetSharedState();

            if ( sharedState.InstalledSdkVersionsResult.GetValueOrDefault() )
            {
                this.buildClient.Logger.LogVerbose( "List of installed .NET SDKs is already loaded." );

                return true;
            }

            this.buildClient.Logger.LogVerbose( "Getting list of installed .NET runtimes." );

            const string subCommand = "--list-sdks";

            if ( !this.RunCliCommand( subCommand, out string? commonOutput, cancellationToken ) )
            {
                return false;
            }
            
            // Each line is "<version> [<directory>]", for example "8.0.303 [C:\Program
            // Files\dotnet\sdk]". The version is the space-free text before the bracket.
            Regex lineRegex = new Regex( @"\s*(?<version>[^ ]*) \[(?<directory>[^\]]*)\]\s*" );

            var order = 0;

            // Splitting on '\n' leaves a trailing '\r' on Windows output; the regex is not
            // anchored and its trailing \s* takes it, so matching still works.
            foreach ( var line in commonOutput!.Split( '\n' ) )
            {
                if ( string.IsNullOrWhiteSpace( line ) )
                {
                    continue;
                }

                Match m = lineRegex.Match( line );

                if ( !m.Success )
                {
                    this.buildClient.Logger.LogWarning( $"Cannot parse the output of 'dotnet {subCommand}': invalid line: {{0}}", line );

                    continue;
                }
                
                string sdkVersion = m.Groups["version"].Value;
                string directory = m.Groups["directory"].Value;
                this.buildClient.Logger.LogDiagnosticMessage( $"Detected sdk version {sdkVersion} under \"{directory}\".");

                // NuGetVersion.Parse throws on a version token it cannot read, which ends the
                // whole listing with an exception.
                var version = NuGetVersion.Parse( sdkVersion );
                var sdkPath = Path.Combine( directory, version.ToString() );

                // Missing folders and repeated versions are skipped without using up an Order
                // number, so the first listing of a version wins.
                if ( this.DirectoryExists( sdkPath ) && !sharedState.InstalledSdkVersions.TryGetValue( version, out _ ) )
                {
                    sharedState.InstalledSdkVersions.Add( version, new CliSdkVersionInfo( version, sdkPath, order++ ) );
                }
            }

            // Marks the cache complete even if every line was skipped, so an empty listing is not
            // read again.
            sharedState.InstalledSdkVersionsResult = true;

            return true;
        }

        /// <summary>
        /// Same pattern as ReadInstalledSdkVersions, for "dotnet --list-runtimes". Entries are
        /// keyed by (name, version), so one version number can appear under several framework
        /// names.
        /// </summary>
        private bool ReadInstalledRuntimeVersions( CancellationToken cancellationToken )
        {
            var sharedState = this.GetSharedState();

            if ( sharedState.InstalledRuntimeVersionsResult.GetValueOrDefault() )
            {
                this.buildClient.Logger.LogVerbose( "List of installed .NET runtimes is already loaded." );

                return true;
            }

            this.buildClient.Logger.LogVerbose( "Getting list of installed .NET runtimes." );

            const string subCommand = "--list-runtimes";

            if ( !this.RunCliCommand( subCommand, out string? commonOutput, cancellationToken ) )
            {
                return false;
            }

            // Lines look like "Microsoft.NETCore.App 8.0.7 [C:\Program
            // Files\dotnet\shared\Microsoft.NETCore.App]": the name and the version are the two
            // space-free tokens before the bracket.
            Regex lineRegex = new Regex( @"\s*(?<name>[^ ]*) (?<version>[^ ]*) \[(?<directory>[^\]]*)\]\s*" );

            var order = 0;

            foreach ( var line in commonOutput!.Split( '\n' ) )
            {
                if ( string.IsNullOrWhiteSpace( line ) )
                {
                    continue;
                }

                Match m = lineRegex.Match( line );

                if ( !m.Success )
                {
                    this.buildClient.Logger.LogWarning( $"Cannot parse the output of 'dotnet {subCommand}': invalid line: {{0}}", line );

                    continue;
                }

                string frameworkName = m.Groups["name"].Value;
                string frameworkVersion = m.Groups["version"].Value;
                string frameworkDirectory = m.Groups["directory"].Value;

                this.buildClient.Logger.LogDiagnosticMessage( $"Detected {frameworkName} runtime version {frameworkVersion} under \"{frameworkDirectory}\".");

                var version = NuGetVersion.Parse( frameworkVersion );
                // The stored directory is the listed folder joined with the version string, which
                // is the runtime's own folder.
                var frameworkPath = Path.Combine( frameworkDirectory, version.ToString() );

                // Order counts only the entries kept, and the version choosers rank candidates by
                // it.
                if ( this.DirectoryExists( frameworkPath ) && !sharedState.InstalledRuntimeFrameworks.TryGetValue( (frameworkName, version), out _ ) )
                {
                    sharedState.InstalledRuntimeFrameworks.Add( (frameworkName, version),
                                                                new CliRuntimeFrameworkInfo( frameworkName, version, frameworkPath, order++ ) );
                }
            }

            sharedState.InstalledRuntimeVersionsResult = true;

            return true;
        }
        
        /// <summary>
        /// Cache of parsed CLI listings. Each listing has a nullable result flag that stays null
        /// until the matching Read method succeeds. The dictionaries start empty and are only ever
        /// added to.
        /// </summary>
        protected class SharedState
        {
            /// <summary>
            /// Keyed by framework name and version, so lookups need the exact name and the exact
            /// parsed version.
            /// </summary>
            public Dictionary<(string Name, NuGetVersion Version), CliRuntimeFrameworkInfo> InstalledRuntimeFrameworks { get; }
            public bool? InstalledRuntimeVersionsResult { get; set; }

            public Dictionary<NuGetVersion, CliSdkVersionInfo> InstalledSdkVersions { get; }
            public bool? InstalledSdkVersionsResult { get; set; }

            public SharedState()
            {
                this.InstalledRuntimeFrameworks = new Dictionary<(string Name, NuGetVersion Version), CliRuntimeFrameworkInfo>();
                this.InstalledSdkVersions = new Dictionary<NuGetVersion, CliSdkVersionInfo>();
            }
        }
    }
}
