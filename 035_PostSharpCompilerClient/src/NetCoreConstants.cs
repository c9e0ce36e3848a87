#pragma warning disable SA1010

using System;
using NuGet.Frameworks;
using NuGet.Versioning;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// Constants related to the .NET Core.
    /// </summary>
    internal class NetCoreConstants
    {
        /// <summary>
        /// Command-line processor path relative to the default `dotnet` installation path.
        /// </summary>
        public const string DotNetCliExecutable = "dotnet.exe";

        /// <summary>
        /// Default installation directory name of the `dotnet`.
        /// </summary>
        /// <remarks>The actual directory name in the actual installation path can vary by the locale.</remarks>
        public const string DotNetCliInstallDirectoryName = "dotnet";

        /// <summary>
        /// Default .Net SDK runtime configuration file name.
        /// </summary>
        public const string DotNetSdkRuntimeConfig = "dotnet.runtimeconfig.json";

        /// <summary>
        /// Command to query .NET SDK version.
        /// </summary>
        public const string DotNetCliGetVersion = "--version";

        /// <summary>
        /// Command to query .Net runtime(s) versions.
        /// </summary>
        public const string DotNetCliListRuntimes = "--list-runtimes";

        /// <summary>
        /// Command to query .Net SDK(s) versions.
        /// </summary>
        public const string DotNetCliListSdks = "--list-sdks";

        /// <summary>
        /// .NET Core build runtime name.
        /// </summary>
        public const string NetCoreBuildRuntimeName = "Microsoft.NETCore.App";

        /// <summary>
        /// Encodes the minimum SDK version that can be used with this version of PostSharp.
        /// </summary>
        public static readonly NuGetVersion MinimumSupportedSdkVersion = NuGetVersion.Parse("2.1.500");

        /// <summary>
        /// Encodes the maximum supported SDK version minor part such that it will not match any subsequent SDK version
        /// patch (so "2.1" and not "2.1.xxx"). This ensures that when returning "highest framework version up to and not including", SDK versions like 2.2.100 (or higher) are skipped.
        /// </summary>
        /// <remarks>
        /// The version must specify "MAJOR.MINOR" components because semver (that NuGet also implements incompletely) considers SDKs with suffixes lower than this (so "2.2-alpha", "2.2-preview1", etc).
        /// </remarks>
        public static readonly NuGetVersion MaximumSupportedSdkMinorVersion = NuGetVersion.Parse("2.2");

        /// <summary>
        /// Describes the maximum frameworks that can be used when retrieving a reference assembly.
        /// </summary>
        public static readonly NuGetFramework[] MaximumSupportedFrameworks = new[]
                                                                             {
                // netcoreapp2.2.
                new NuGetFramework(".NETCoreApp", new Version("2.2")),
                new NuGetFramework(".NETStandard", new Version("2.0"))
            };

        /// <summary>
        /// Encodes the minimum supported .Net Core version used by this version of PostSharp.
        /// </summary>
        public static readonly NuGetVersion MinimumSupportedRuntimeVersion = NuGetVersion.Parse("2.1.6");
    }
}
