/*
 * Holds fixed limits for .NET SDK, runtime and target framework versions, along with file names
 * and command-line switches for the dotnet CLI. The executable name depends on the operating
 * system.
 */
using System;
using System.Runtime.InteropServices;
using NuGet.Versioning;
using NuGet.Frameworks;

namespace PostSharp.MSBuild.NetCore
{
    internal class NetCoreConstants
    {
        public static readonly NuGetVersion MinimumSupportedSdkVersion = NuGetVersion.Parse("2.1.500");

        // https://docs.microsoft.com/en-us/dotnet/standard/net-standard
        public static readonly NuGetVersion MaximumSupportedSdkMinorVersion = NuGetVersion.Parse("3.1");

        /// <summary>
        /// There is one ceiling for each framework family: netcoreapp up to 3.1 and netstandard up
        /// to 2.1.
        /// </summary>
        public static readonly NuGetFramework[] MaximumSupportedFrameworks =
        {
            new NuGetFramework( FrameworkConstants.FrameworkIdentifiers.NetCoreApp, Version.Parse("3.1") ),
            new NuGetFramework( FrameworkConstants.FrameworkIdentifiers.NetStandard, Version.Parse("2.1") )
        };

        public static readonly NuGetVersion MinimumSupportedRuntimeVersion = NuGetVersion.Parse("2.1.6");

        public const string DotNetCliInstallDirectoryName = "dotnet";

        public static string DotNetCliExecutable
        {
            get
            {
                // The platform is checked on every read rather than cached. Windows needs the .exe
                // suffix, while other systems use the bare name, which equals the install
                // directory constant.
                if ( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
                {
                    return "dotnet.exe";
                }

                return DotNetCliInstallDirectoryName;
            }
        }

        public const string DotNetSdkRuntimeConfig = "dotnet.runtimeconfig.json";

        /// <summary>
        /// These are standard dotnet CLI switches: --version prints the active SDK version, and the
        /// two list switches print the installed runtimes and SDKs.
        /// </summary>
        public const string DotNetCliGetVersion = "--version";
        public const string DotNetCliListRuntimes = "--list-runtimes";
        public const string DotNetCliListSdks = "--list-sdks";

        public const string NetCoreBuildRuntimeName = "Microsoft.NETCore.App";
    }
}
