/*
 * Restores the packages listed in the compiler tools' dependencies.xml into the build-time
 * dependency directory by generating a throwaway SDK-style project and running `dotnet restore` on
 * it. Restore picks a restore framework from the project's target framework and checks a
 * per-version touch file. It then takes a cross-process lock keyed on the framework-specific
 * restore directory, re-checks the touch file, and pins an SDK through global.json when one is
 * found. It writes the project and invokes the tool. The touch file is written only after a
 * successful restore, so later builds skip the work until dependencies.xml becomes newer than the
 * touch file.
 */
using NuGet.Frameworks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace PostSharp.Compiler.Client
{
    internal class BuildTimeDependencyRestorer
    {
        /// <summary>
        /// Matches one line of `dotnet --list-sdks` output, capturing the text before the first
        /// space; for example "3.1.100 [/usr/share/dotnet/sdk]" yields the version "3.1.100".
        /// </summary>
        private static readonly Regex ListSdksLineRegex = new Regex("^(?<version>[^ ]*) \\[[^\\]]*\\]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        readonly BuildClient buildClient;

        public BuildTimeDependencyRestorer(BuildClient buildClient)
        {
            this.buildClient = buildClient;
        }

        /// <summary>
        /// Returns false only when the restore tool fails. Being disabled, having no
        /// dependencies.xml (logged as a recoverable error), or already being up to date all return
        /// true, so the build continues.
        /// </summary>
        public bool Restore(string dotnetTool, string compilerToolsDirectory, NuGetFramework targetFramework, CancellationToken cancellationToken)
        {
            // For example, a net48 project restores for netcoreapp3.0, and the result names the
            // restore directory, for instance ".netcoreapp3.0".
            NuGetFramework restoreFramework = this.DetermineRestoreFramework(targetFramework);

            // The assembly version names both the touch file and the generated project, so a new
            // compiler client version forces a fresh restore even if dependencies.xml is
            // unchanged.
            var version = this.GetType().Assembly.GetName().Version;

            string dependenciesXmlPath = Path.Combine(compilerToolsDirectory, "dependencies.xml");
            // Checked before any file access, so a disabled restore never touches the dependency
            // directories.
            if (this.buildClient.BuildTimeDependencyRestoreDisabled)
            {
                this.buildClient.Logger.LogMessage("Restoring compiler built-time dependencies is disabled.");
                return true;
            }

            // One restore directory per restore framework, so projects needing different
            // frameworks keep separate touch files and locks.
            string compilerDependenciesRestoreDirectory = Path.Combine(this.buildClient.BuildTimeDependencyDirectory, "." + restoreFramework.GetShortFolderName());
            string compilerDependenciesGlobalJson = Path.Combine(compilerDependenciesRestoreDirectory, "global.json");
            string compilerDependenciesRestoreTouch = Path.Combine(compilerDependenciesRestoreDirectory, $"{version}.touch");

            var intermediateDirectory = System.IO.Path.Combine(
                this.buildClient.ProjectDirectory,
                this.buildClient.IntermediateDirectory,
                "deps"
            );

            string compilerDependenciesDepsProj = Path.Combine(
                intermediateDirectory,
                $"{version}.deps.proj"
            );

            var nugetPackages = this.buildClient.BuildTimeDependencyDirectory;

            this.buildClient.Logger.LogDiagnosticMessage($"Compiler dependencies xml: {dependenciesXmlPath}(exists: {File.Exists(dependenciesXmlPath)}");
            buildClient.Logger.LogDiagnosticMessage($"Compiler dependencies restore global.json: {compilerDependenciesGlobalJson} (exists: {File.Exists(compilerDependenciesGlobalJson)}");
            buildClient.Logger.LogDiagnosticMessage($"Compiler dependencies restore touch: {compilerDependenciesRestoreTouch} (exists: {File.Exists(compilerDependenciesRestoreTouch)}");
            buildClient.Logger.LogDiagnosticMessage($"Compiler dependencies restore deps.proj: {compilerDependenciesDepsProj} (exists: {File.Exists(compilerDependenciesDepsProj)}");
            buildClient.Logger.LogDiagnosticMessage($"Compiler dependencies directory: " + nugetPackages);

            if (!File.Exists(dependenciesXmlPath))
            {
                this.buildClient.Logger.LogRecoverableError("Compiler's dependencies.xml does not exist in tools directory.");
                return true;
            }

            var xDocument = XDocument.Load(dependenciesXmlPath);

            // Listed on every build, including up-to-date ones, so the required packages are
            // visible in the log.
            PrintDependencyList(xDocument);

            // Fast path without the lock: restore counts as current when the touch file is
            // strictly newer than dependencies.xml.
            if (File.Exists(compilerDependenciesRestoreTouch) &&
                    File.GetLastWriteTime(compilerDependenciesRestoreTouch) > File.GetLastWriteTime(dependenciesXmlPath))
            {
                this.buildClient.Logger.LogMessage($"Compiler dependencies restore is up-to-date.");
                return true;
            }

            // The lock is keyed on the restore directory, so concurrent builds restoring for the
            // same framework run one at a time until the timeout.
            var mutex = new MyGlobalLockHelper(buildClient.Logger, compilerDependenciesRestoreDirectory);
            using (mutex.AcquireExclusiveAccess(cancellationToken, TimeSpan.FromMilliseconds(buildClient.MutexTimeout)))
            {
                // Repeated inside the lock because another build may have finished the restore
                // while this one was waiting.
                if (File.Exists(compilerDependenciesRestoreTouch) &&
                    File.GetLastWriteTime(compilerDependenciesRestoreTouch) > File.GetLastWriteTime(dependenciesXmlPath))
                {
                    this.buildClient.Logger.LogMessage($"Compiler dependencies restore is up-to-date.");
                    return true;
                }

                this.buildClient.Logger.LogMessage($"Preparing to restore compiler dependencies...");

                if (nugetPackages != null)
                {
                    Directory.CreateDirectory(nugetPackages);
                }

                Directory.CreateDirectory(compilerDependenciesRestoreDirectory);
                Directory.CreateDirectory(intermediateDirectory);

                // Run inside the restore directory before global.json is written there in this
                // pass.
                NuGet.Versioning.NuGetVersion sdkVersion = DetectSdkVersion(dotnetTool, compilerDependenciesRestoreDirectory, restoreFramework);

                // With no suitable SDK found, no global.json is written in this pass.
                if (sdkVersion != null)
                {
                    this.buildClient.Logger.LogMessage($"Using sdk version \"{sdkVersion}\"...");
                    File.WriteAllText(compilerDependenciesGlobalJson, "{ \"sdk\" : { \"version\" : \"" + sdkVersion.ToFullString() + "\" } }");
                }

                // Each Dependency element must carry Id and Version attributes; a missing one
                // makes `.Value` throw. The fallback folder is disabled so packages resolve into
                // the NUGET_PACKAGES directory and not the SDK's offline folder.
                XDocument depsProj =
                    new XDocument(
                        new XElement("Project",
                            new XAttribute("Sdk", "Microsoft.NET.Sdk"),
                            new XElement("PropertyGroup",
                                new XElement("TargetFramework", restoreFramework.GetShortFolderName()),
                                new XElement("DisableImplicitNuGetFallbackFolder", "True")
                            ),
                            new XElement("ItemGroup", xDocument.Root.Elements("Dependency").Select(dependency =>
                                new XElement("PackageReference", new XAttribute("Include", dependency.Attribute("Id").Value), new XAttribute("Version", dependency.Attribute("Version").Value))
                            ).ToArray())
                        )
                    );

                depsProj.Save(compilerDependenciesDepsProj, SaveOptions.None);

                buildClient.Logger.LogMessage("Restoring compiler dependencies (this is a one-time operation, it may take a while)...");

                var commandLineBuilder = new CommandLineBuilder();

                commandLineBuilder.Append("restore");
                // `--no-cache` keeps restore from using the HTTP cache, so packages are fetched
                // fresh into the target directory.
                commandLineBuilder.Append("--no-cache");
                commandLineBuilder.Append(compilerDependenciesDepsProj);

                var commandLine = commandLineBuilder.ToString(" ", true);

                // NUGET_PACKAGES is set for the child process only, redirecting the global
                // packages folder to the build-time dependency directory.
                if (ToolInvocationHelper.InvokeTool(buildClient.Logger, dotnetTool, commandLine, 
                    intermediateDirectory, cancellationToken, ("NUGET_PACKAGES", nugetPackages)))
                {
                    // Written only on success, so a failed restore leaves no touch file and the
                    // next build retries.
                    File.WriteAllText(compilerDependenciesRestoreTouch, "");
                    this.buildClient.Logger.LogMessage("Compiler depedencies restored successfully.");
                    return true;
                }
                else
                {
                    this.buildClient.Logger.LogError("Restore of compiler dependencies failed. To disable compiler dependencies restore use PostSharpDependenciesRestoreEnabled=False MSBuild property.");
                    
                    return false;
                }
            } 
        }

        /// <summary>
        /// Reads the same Dependency elements used to build the project, so it shares the
        /// requirement that each has Id and Version attributes.
        /// </summary>
        private void PrintDependencyList(XDocument dependencies)
        {
            buildClient.Logger.LogMessage("PostSharp requires following packages to be present in global package cache or PostSharp build-time dependency directory (\"" + this.buildClient.BuildTimeDependencyDirectory + "\"):");
            foreach (var dependency in dependencies.Root.Elements("Dependency"))
            {
                var id = dependency.Attribute("Id").Value;
                var version = dependency.Attribute("Version").Value;

                buildClient.Logger.LogMessage("    Package Id \"" + id + "\", Version \"" + version + "\"");
            }
        }

        /// <summary>
        /// Maps the project's target framework to a .NET Core framework for the restore. For
        /// example, netstandard2.0 and net472 map to the compiler's own framework, while
        /// netstandard2.1 and net48 map to netcoreapp3.0. A .NETCoreApp at or above the compiler's
        /// version is kept as is, and any other framework identifier falls back to the compiler's
        /// framework.
        /// </summary>
        NuGetFramework DetermineRestoreFramework(NuGetFramework targetFramework)
        {
            if (targetFramework.Framework == ".NETStandard")
            {
                if (targetFramework.Version < System.Version.Parse("2.1"))
                {
                    // some early supporteted version of netstandard
                    return BuildClient.CompilerNetCoreTargetFramework;
                }
                else
                {
                    // map .NET Standard 2.1 and higher to .NET Core 3.0
                    return new NuGetFramework(".NETCoreApp", System.Version.Parse("3.0"));
                }
            }
            else if (targetFramework.Framework == ".NETCoreApp")
            {
                if (targetFramework.Version < BuildClient.CompilerNetCoreTargetFramework.Version)
                {
                    // some early supporteted version of NETCore
                    return BuildClient.CompilerNetCoreTargetFramework;
                }
                else
                {
                    // use project's targetFramework
                    return targetFramework;
                }
            }
            else if (targetFramework.Framework == ".NETFramework")
            {
                if (targetFramework.Version < System.Version.Parse("4.8"))
                {
                    // some early supporteted version of desktop .NET
                    return BuildClient.CompilerNetCoreTargetFramework;
                }
                else
                {
                    // map .NET Desktop 4.8 and higher to .NET Core 3.0
                    return new NuGetFramework(".NETCoreApp", System.Version.Parse("3.0"));
                }
            }
            else
            {
                return BuildClient.CompilerNetCoreTargetFramework;
            }
        }

        /// <summary>
        /// Returns the highest installed SDK strictly above the restore framework's version,
        /// preferring stable releases, or null when none qualifies.
        /// </summary>
        NuGet.Versioning.NuGetVersion DetectSdkVersion(string dotnetTool, string compilerDependenciesRestoreDirectory, NuGetFramework restoreFramework)
        {
            int exitCode;
            string output;

            // The exit code is ignored; only the captured output is parsed.
            ToolInvocationHelper.InvokeTool(buildClient.Logger, dotnetTool, "--list-sdks", compilerDependenciesRestoreDirectory, out exitCode, out output);

            // Lines that do not match the pattern give an empty group value and are filtered out,
            // so blank lines from splitting on both '\r' and '\n' are dropped.
            var allSdkVersions =
                output.Split('\n', '\r')
                    .Select((line) => ListSdksLineRegex.Match(line)?.Groups["version"]?.Value)
                    .Where((x) => !string.IsNullOrWhiteSpace(x))
                    .Select((x) => NuGet.Versioning.NuGetVersion.Parse(x))
                    .Where((x) => x != null)
                    .ToArray();

            // Linear maximum by NuGet version ordering; returns null for an empty sequence.
            NuGet.Versioning.NuGetVersion GetBestVersion(IEnumerable<NuGet.Versioning.NuGetVersion> versions)
            {
                NuGet.Versioning.NuGetVersion bestVersion = null;

                foreach (var version in versions)
                {
                    if (bestVersion == null)
                    {
                        bestVersion = version;
                    }
                    else if (bestVersion < version)
                    {
                        bestVersion = version;
                    }
                }

                return bestVersion;
            }

            // For netcoreapp3.0 this is 3.0.0, so an SDK such as 3.0.100 or 3.1.100 qualifies,
            // while 2.2.402 does not.
            NuGet.Versioning.NuGetVersion minVersion = new NuGet.Versioning.NuGetVersion(restoreFramework.Version);

            {
                // prefer non-prerelease
                var version = GetBestVersion(allSdkVersions.Where((x) => x > minVersion && !x.IsPrerelease));
                // For example, with SDKs 2.2.402, 3.1.100 and 5.0.100-preview.1 installed, 3.1.100
                // is chosen here.
                if (version != null)
                {
                    return version;
                }
            }

            {
                // try pre-release
                var version = GetBestVersion(allSdkVersions.Where((x) => x > minVersion));
                // Reached only when no stable SDK qualifies, so with only 5.0.100-preview.1 above
                // 3.0.0 that preview is returned.
                if (version != null)
                {
                    return version;
                }
            }

            return null;
        }
    }
}
