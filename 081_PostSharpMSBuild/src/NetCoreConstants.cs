/*
 * Gathers the version limits for the .NET Core SDK, runtime and target frameworks, and the dotnet
 * CLI executable name and arguments for querying versions, SDKs and runtimes.
 */
using System.Runtime.InteropServices;
using NuGet.Frameworks;
using NuGet.Versioning;

namespace PostSharp.MSBuild
{
    internal class NetCoreConstants
    {
        public const string DotNetSdkRuntimeConfig = "dotnet.runtimeconfig.json";

        public static readonly NuGetVersion MinimumSupportedSdkVersion = NuGetVersion.Parse( "2.1.500" );

        /// <summary>
        /// Only a major and minor part is given, so as a NuGetVersion this reads as 2.2.0.
        /// </summary>
        public static readonly NuGetVersion MaximumSupportedSdkMinorVersion = NuGetVersion.Parse( "2.2" );

		// We restrict the SDK to specified frameworks, as the SDK doesn't work on frameworks it doesn't know (e.g. 2.3)
		public static readonly NuGetFramework[] MaximumSupportedFrameworks = new[] {new NuGetFramework(".NETCoreApp", System.Version.Parse("2.2")), new NuGetFramework(".NETStandard", System.Version.Parse("2.0"))};

        public static readonly NuGetVersion MinimumSupportedRuntimeVersion = NuGetVersion.Parse( "2.1.6" );

        /// <summary>
        /// Chosen at each read from the current OS: Windows needs the .exe suffix, while other
        /// platforms use the bare name.
        /// </summary>
        public static string DotNetCliExecutable => 
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "dotnet.exe" : "dotnet";

        public const string DotNetCliGetVersion = "--version";

        public const string DotNetCliListRuntimes = "--list-runtimes";

        public const string DotNetCliListSdks = "--list-sdks";

        public const string NetCoreBuildRuntimeName = "Microsoft.NETCore.App";
    }
}
