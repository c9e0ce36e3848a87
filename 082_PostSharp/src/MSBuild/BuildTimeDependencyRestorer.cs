/*
 * Restores the NuGet packages that the compiler tools list in dependencies.xml. It generates a
 * throwaway SDK-style project with one PackageReference per dependency and runs `dotnet restore`
 * on it, with NUGET_PACKAGES pointed at the dependency directory. An empty touch file marks a
 * finished restore; its name encodes the target framework, the SDK version and this assembly's
 * version. The touch file counts as current only while it is newer than dependencies.xml. That
 * check runs once cheaply and again inside a cross-process lock, so parallel builds do not restore
 * twice.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using NuGet.Frameworks;
using NuGet.Versioning;
using PostSharp.Compiler.Client;

namespace PostSharp.MSBuild
{
    // This class install built-time dependencies required by the PostSharp Compiler Front-end
    // To install the dependencies, we spawn the installation of a csproj that has all the dependencies as
    // PackageReference items.
    internal class BuildTimeDependencyRestorer
    {
        /// <summary>
        /// Supplies the logger, the directories, the lock timeout and the restore-disabled flag
        /// used by Restore.
        /// </summary>
        private readonly IBuildClient buildClient;

        public BuildTimeDependencyRestorer(IBuildClient buildClient)
        {
            this.buildClient = buildClient;
        }

        /// <summary>
        /// Returns false only when the SDK version is unknown or dotnet restore fails; every other
        /// early exit returns true. runtimeVersion must not be null, because the framework is
        /// derived from it before any check.
        /// </summary>
        public bool Restore( NuGetVersion sdkVersion, string compilerToolsDirectory, NuGetVersion runtimeVersion, CancellationToken cancellationToken )
        {
            NuGetFramework restoreFramework = this.DetermineRestoreFramework( runtimeVersion );
            // Putting this assembly's version into the touch and project file names makes a
            // different version miss the old touch file and restore again.
            Version postSharpVersion = this.GetType().Assembly.GetName().Version;
            string dependenciesXmlFilePath = Path.Combine( compilerToolsDirectory, "dependencies.xml" );

            if (this.buildClient.DependencyRestoreDisabled)
            {
                this.buildClient.Logger.LogMessage("Restoring compiler built-time dependencies is disabled.");

                return true;
            }

            if (sdkVersion == null)
            {
                this.buildClient.Logger.LogError("Unable to determine .NET Core SDK version.");

                return false;
            }

            var sdkVersionString = sdkVersion?.ToNormalizedString();

            // Example: runtime 3.1 gives folder name "netcoreapp3.1" and directory
            // "<DependencyDirectory>/.netcoreapp3.1", which holds the touch file.
            var sdkSpecificPackageDirPath = Path.Combine(this.buildClient.DependencyDirectory, "." + restoreFramework.GetShortFolderName());
            var installationTouchPath = Path.Combine(sdkSpecificPackageDirPath, $"{restoreFramework.GetShortFolderName()}-sdk{sdkVersionString}-ps{postSharpVersion}.touch");
            // The generated project goes beside project.assets.json when that path is known,
            // otherwise into the intermediate directory; restore also runs from this directory.
            var projectAssetsDirectory = this.buildClient.ProjectAssetsFile != null ? Path.GetDirectoryName(this.buildClient.ProjectAssetsFile) : this.buildClient.IntermediateDirectory;
            var depsProjectPath = Path.Combine(projectAssetsDirectory, $"{restoreFramework.GetShortFolderName()}-ps{postSharpVersion}.deps.proj");
            var sdkSpecificPackageDirectory = this.buildClient.DependencyDirectory;

            this.buildClient.Logger.LogVerbose($"Compiler dependencies xml: {dependenciesXmlFilePath}(exists: {File.Exists(dependenciesXmlFilePath)})");
            this.buildClient.Logger.LogVerbose($"Compiler dependencies restore touch: {installationTouchPath} (exists: {File.Exists(installationTouchPath)})");
            this.buildClient.Logger.LogVerbose($"Compiler dependencies restore deps.proj: {depsProjectPath} (exists: {File.Exists( depsProjectPath)})");
            this.buildClient.Logger.LogVerbose("Compiler dependencies directory: " + sdkSpecificPackageDirectory);

            if (!File.Exists(dependenciesXmlFilePath))
            {
                this.buildClient.Logger.LogRecoverableError( "Compiler's dependencies.xml does not exist in tools directory." );

                return true;
            }

            // The touch file must be strictly newer than dependencies.xml, so replacing
            // dependencies.xml forces a new restore.
            if (File.Exists(installationTouchPath) && File.GetLastWriteTime(installationTouchPath) > File.GetLastWriteTime( dependenciesXmlFilePath ) )
            {
                this.buildClient.Logger.LogVerbose(
                    "Compiler dependencies restore is up-to-date.");

                return true;
            }

            // While this process waited, another one may have finished the restore, so the touch
            // check is repeated under the lock.
            using (SystemLock.Acquire(this.buildClient.Logger, this.buildClient.DependencyDirectory, TimeSpan.FromMilliseconds(this.buildClient.MutexTimeout), cancellationToken))
            {
                if (File.Exists(installationTouchPath) && File.GetLastWriteTime(installationTouchPath) > File.GetLastWriteTime( dependenciesXmlFilePath ) )
                {
                    this.buildClient.Logger.LogVerbose(
                        "Compiler dependencies restore is up-to-date.");

                    return true;
                }

                // Expects a root holding Dependency elements, each with Id and Version attributes;
                // a missing attribute throws at .Value.
                var dependencies = XDocument.Load(dependenciesXmlFilePath);

                this.PrintDependencyList(dependencies);

                this.buildClient.Logger.LogMessage("Preparing to restore compiler dependencies...");

                if (this.buildClient.DependencyDirectory != null)
                {
                    Directory.CreateDirectory(this.buildClient.DependencyDirectory);
                }

                Directory.CreateDirectory( sdkSpecificPackageDirPath );

                Directory.CreateDirectory(projectAssetsDirectory);

                // DisableImplicitNuGetFallbackFolder keeps the SDK's offline fallback folder from
                // satisfying references, so the packages land in NUGET_PACKAGES.
                var projectDocument = new XDocument(
                    new XElement("Project",
                        new XAttribute("Sdk", "Microsoft.NET.Sdk"),
                        new XElement("PropertyGroup",
                            new XElement("TargetFramework", restoreFramework.GetShortFolderName()),
                            new XElement("DisableImplicitNuGetFallbackFolder", "True")
                        ),
                        new XElement("ItemGroup",
                            dependencies.Root.Elements("Dependency").Select(dependency =>
                                new XElement("PackageReference",
                                    new XAttribute("Include", dependency.Attribute("Id").Value),
                                    new XAttribute("Version", dependency.Attribute("Version").Value)))
                                    .ToArray())));

                projectDocument.Save(depsProjectPath);

                this.buildClient.Logger.LogMessage("Restoring compiler dependencies (this is a one-time operation, it may take a while)...");

                // Produces "restore --no-cache <path>", with the path quoted if it has characters
                // outside the builder's safe set.
                var commandLineBuilder = new CommandLineBuilder();
                commandLineBuilder.Append("restore");
                commandLineBuilder.Append("--no-cache");
                commandLineBuilder.Append(depsProjectPath);

                string commandLine = commandLineBuilder.ToString(" ");

                // NUGET_PACKAGES redirects the global packages folder to DependencyDirectory.
                // DOTNET_SKIP_FIRST_TIME_EXPERIENCE skips the CLI's first-run setup.
                if (ToolInvocationHelper.InvokeTool(
                        this.buildClient.Logger,
                        NetCoreConstants.DotNetCliExecutable,
                        commandLine,
                        projectAssetsDirectory,
                        cancellationToken,
                        ( "NUGET_PACKAGES", this.buildClient.DependencyDirectory),
                        ("DOTNET_SKIP_FIRST_TIME_EXPERIENCE", "True")))
                {
                    // The touch file is written only on success; its write time is what later
                    // up-to-date checks compare.
                    File.WriteAllText(installationTouchPath, "");

                    this.buildClient.Logger.LogMessage("Compiler depedencies restored successfully.");

                    return true;
                }
                else
                {
                    this.buildClient.Logger.LogError("Restore of compiler dependencies failed. To disable compiler dependencies restore use PostSharpDependencyRestoreDisabled=True MSBuild property.");

                    return false;
                }
            }
        }

        private void PrintDependencyList(XDocument dependencies)
        {
            this.buildClient.Logger.LogVerbose($"PostSharp requires following packages to be present in global package cache or PostSharp build-time dependency directory (\"{this.buildClient.DependencyDirectory}\"):");

            foreach (var dependency in dependencies.Root.Elements("Dependency"))
            {
                var id = dependency.Attribute("Id").Value;
                var version = dependency.Attribute("Version").Value;

                this.buildClient.Logger.LogVerbose($"    Package Id \"{id}\", Version \"{version}\"");
            }
        }

        // determines the framework that we use to restore against
        // e.g. "netcoreapp2.1" or "netcoreapp3.0"
        private NuGetFramework DetermineRestoreFramework( NuGetVersion runtimeVersion )
        {
            // Only major and minor are kept, so runtime 3.1.5 yields .NETCoreApp 3.1,
            // "netcoreapp3.1".
            return new NuGetFramework(
                ".NETCoreApp",
                new Version(runtimeVersion.Major, runtimeVersion.Minor, 0, 0));
        }
    }
}
