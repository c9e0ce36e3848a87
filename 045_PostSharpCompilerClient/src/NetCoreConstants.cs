using NuGet.Versioning;

namespace PostSharp.Compiler.Client
{
    internal class NetCoreConstants
    {
        // File names of executables and known files.
        public const string DotNetCliExecutable = "dotnet.exe";
        public const string DotNetSdkRuntimeConfig = "dotnet.runtimeconfig.json";

        // Parameters of the dotnet.exe executable
        public const string DotNetCliGetVersion = "--version";
        public const string DotNetCliListRuntimes = "--list-runtimes";
        public const string DotNetCliListSdks = "--list-sdks";

        // Version information
        public static readonly NuGetVersion MinimumSupportedSdkVersion = NuGetVersion.Parse("2.1.500");
        public static readonly NuGetVersion MinimumSupportedRuntimeVersion = NuGetVersion.Parse("2.1.6");

        // Constants for names used by dotnet.
        public const string NetCoreBuildRuntimeName = "Microsoft.NETCore.App";
    }
}
