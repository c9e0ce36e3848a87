/*
 * Resolves the path of the compiler executable from the tools framework, the pipe-server choice
 * and the target platform, under the tools directory in a subfolder named after the framework.
 */
using System;
using System.IO;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Compiler.Client
{
    public static class BuildToolsHelper
    {
        public static string GetToolPath(string toolsFramework, bool usePipeServer, string targetPlatform)
        {
            return Path.Combine(FileSystemHelper.GetToolsDirectory(), toolsFramework,
                GetToolName(toolsFramework, usePipeServer, targetPlatform));
        }

        /// <summary>
        /// "netcoreapp2.0" always maps to one DLL whatever the platform or pipe setting. "net471"
        /// maps to an executable such as "postsharp-x64-srv.exe" for x64 with the pipe server, or
        /// "postsharp-x86.exe" for x86 without it. Any other framework, or a platform other than
        /// x86 or x64 (case-insensitive), throws.
        /// </summary>
        private static string GetToolName(string toolsFramework, bool usePipeServer, string targetPlatform)
        {
            string toolsSuffix;

            switch (toolsFramework)
            {
                case "netcoreapp2.0":
                    return "PostSharp.Compiler.Hosting.CommandLine.dll";

                case "net471":
                    toolsSuffix = (usePipeServer ? "-srv" : "");
                    break;
                default:
                    throw new Exception($"Invalid value for property ToolsFramework: \"{toolsFramework}\"");
            }

            string platformSuffix;

            // For "net471" a platform value is required; a null value throws here.
            switch (targetPlatform.ToLowerInvariant())
            {
                case "x64":
                    platformSuffix = "x64";
                    break;
                case "x86":
                    platformSuffix = "x86";
                    break;
                default:
                    throw new Exception($"Invalid value for property TargetPlatform: \"{targetPlatform}\"");
            }

            return $"postsharp-{platformSuffix}{toolsSuffix}.exe";
        }
    }
}
