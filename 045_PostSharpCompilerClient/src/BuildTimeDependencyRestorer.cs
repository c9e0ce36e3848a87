/*
 * Restores the compiler's build-time NuGet packages by turning the package list in
 * dependencies.xml into a throwaway SDK-style project and running "dotnet restore" on it. Restore
 * first derives a target framework from the runtime's major and minor version, then the paths of
 * the manifest, the generated project and a touch file. It returns early when restore is disabled
 * or the touch file is newer than the manifest. The freshness check runs again under a global
 * exclusive lock on the packages directory, so concurrent builds restore at most once, and a
 * successful tool run writes the touch file to mark the work done.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using NuGet.Frameworks;
using NuGet.Versioning;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// Keeps no state besides the BuildClient, which supplies the logger, directories, disable
    /// switch and lock timeout.
    /// </summary>
    internal class BuildTimeDependencyRestorer
    {
        /// <summary>
        /// Matches a line of the form "version [location]" and captures everything before the first
        /// space as version, e.g. "6.0.100 [some path]" gives "6.0.100".
        /// </summary>
        private static readonly Regex ListSdksLineRegex = new Regex(
            @"^(?<version>[^ ]*) \[[^\]]*\]$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private readonly BuildClient buildClient;

        public BuildTimeDependencyRestorer( BuildClient buildClient )
        {
            this.buildClient = buildClient;
        }

        /// <summary>
        /// Returns true when restore is disabled, when the manifest is missing, when the work is
        /// already up to date, or when the tool succeeds. It returns false when the SDK version is
        /// null or the tool fails.
        /// </summary>
        public bool Restore(
            NuGetVersion sdkVersion,
            string compilerToolsDirectory,
            NuGetVersion runtimeVersion,
            CancellationToken cancellationToken )
        {
            // E.g. runtime 6.0.25 gives .NETCoreApp 6.0, whose short folder name is "net6.0".
            NuGetFramework nugetRestoreFramework = this.DetermineRestoreFramework( runtimeVersion );

            // This assembly's version goes into the project and touch file names, so a different
            // compiler version never reuses an older marker.
            var myselfVersion = GetType().Assembly.GetName().Version;
            var dependenciesXmlPath = System.IO.Path.Combine(
                compilerToolsDirectory,
                "dependencies.xml" );

            // This is checked before the SDK version, so a disabled restore also skips the
            // missing-SDK error.
            if ( this.buildClient.BuildTimeDependencyRestoreDisabled )
            {
                this.buildClient.Logger.LogMessage(
                    "Restoring compiler built-time dependencies is disabled." );

                return true;
            }

            if ( sdkVersion == null )
            {
                this.buildClient.Logger.LogError( "Unable to determine .NET Core SDK version." );

                return false;
            }

            var shortFolderName = nugetRestoreFramework.GetShortFolderName();

            var sdkVersionString = sdkVersion?.ToNormalizedString();
            // The per-framework marker folder is dot-prefixed inside the dependency directory,
            // e.g. ".net6.0".
            var perframeworkSdkPspkgDepDir = System.IO.Path.Combine(
                this.buildClient.BuildTimeDependencyDirectory,
                "." + shortFolderName );
            // The project goes beside project.assets.json when that file is known, otherwise into
            // the intermediate directory.
            var depsProjDirectory = this.buildClient.ProjectAssetsFile != null ? System.IO.Path.GetDirectoryName( this.buildClient.ProjectAssetsFile ) : this.buildClient.IntermediateDirectory;
            var depsProjPath = System.IO.Path.Combine(
                depsProjDirectory!,
                $"{shortFolderName}-ps{myselfVersion}.deps.proj" );
            // E.g. "net6.0-sdk6.0.100-ps1.2.3.4.touch". Changing the framework, the SDK or the
            // compiler version yields a new name and forces a new restore.
            var touchFilePath = System.IO.Path.Combine(
                perframeworkSdkPspkgDepDir,
                $"{shortFolderName}-sdk{sdkVersionString}-ps{myselfVersion}.touch" );
            var packagesRestoreDirectory = this.buildClient.BuildTimeDependencyDirectory;

            this.buildClient.Logger.LogDiagnosticMessage( $"Compiler dependencies xml: {dependenciesXmlPath}(exists: {File.Exists( dependenciesXmlPath )})" );
            this.buildClient.Logger.LogDiagnosticMessage( $"Compiler dependencies restore touch: {touchFilePath} (exists: {File.Exists( touchFilePath )})" );
            this.buildClient.Logger.LogDiagnosticMessage( $"Compiler dependencies restore deps.proj: {depsProjPath} (exists: {File.Exists( depsProjPath )})" );
            this.buildClient.Logger.LogDiagnosticMessage( "Compiler dependencies directory: " + packagesRestoreDirectory );

            // A missing manifest is reported as recoverable and returns true, so the build goes on
            // without a restore.
            if ( !File.Exists( dependenciesXmlPath ) )
            {
                this.buildClient.Logger.LogRecoverableError( "Compiler's dependencies.xml does not exist in tools directory." );

                return true;
            }

            // The touch file must be strictly newer than dependencies.xml. Replacing the manifest
            // with a newer copy therefore triggers a restore again.
            if (File.Exists(touchFilePath)
                && File.GetLastWriteTime(touchFilePath) > File.GetLastWriteTime(dependenciesXmlPath))
            {
                this.buildClient.Logger.LogMessage( $"Compiler dependencies restore is up-to-date." );

                return true;
            }

            // The lock covers the shared packages directory and waits at most MutexTimeout
            // milliseconds. Disposing it at the end of the using block releases it on every return
            // path and on exceptions.
            using (
                new MyGlobalLockHelper(
                        this.buildClient.Logger,
                        packagesRestoreDirectory )
                    .AcquireExclusiveAccess(
                        cancellationToken,
                        TimeSpan.FromMilliseconds( this.buildClient.MutexTimeout ) ) )
            {
                // check that the file didn't get created while we were waiting for the lock
                if (File.Exists(touchFilePath)
                    && File.GetLastWriteTime(touchFilePath) > File.GetLastWriteTime(dependenciesXmlPath))
                {
                    this.buildClient.Logger.LogMessage( "Compiler dependencies restore is up-to-date." );

                    return true;
                }

                // Every root "Dependency" element must carry Id and Version attributes. If one
                // lacks them, the null-forgiving accesses below fail with an exception while the
                // lock is held.
                var dependencies = XDocument.Load( dependenciesXmlPath );

                this.PrintDependencyList( dependencies );

                this.buildClient.Logger.LogMessage(
                    "Preparing to restore compiler dependencies..." );

                // create temporary "project"
                var project = new XDocument(
                    new XElement(
                        "Project",
                        new XAttribute( "Sdk", "Microsoft.NET.Sdk" ),
                        new XElement(
                            "PropertyGroup",
                            new XElement( "TargetFramework", shortFolderName ),
                            new XElement(
                                "DisableImplicitNuGetFallbackFolder",
                                "True" )
                        ),
                        new XElement(
                            "ItemGroup",
                            dependencies.Root.Elements( "Dependency" )
                                .Select(
                                    dependency => new XElement(
                                        "PackageReference",
                                        new XAttribute(
                                            "Include",
                                            dependency.Attribute( "Id" )!.Value ),
                                        new XAttribute(
                                            "Version",
                                            dependency.Attribute( "Version" )!.Value ) ) )
                                .ToArray() ) ) );

                if ( this.buildClient.BuildTimeDependencyDirectory != null )
                {
                    Directory.CreateDirectory(
                        this.buildClient.BuildTimeDependencyDirectory );
                }

                // ensure directories exist before writing into them
                Directory.CreateDirectory( perframeworkSdkPspkgDepDir );
                // Creates the project's folder before Save, which would otherwise fail if obj has
                // not been made yet.
                Directory.CreateDirectory( depsProjDirectory );

                // Overwrites any project left by an earlier run for the same framework and
                // compiler version.
                project.Save( depsProjPath );

                this.buildClient.Logger.LogMessage(
                    "Restoring compiler dependencies (this is a one-time operation, "
                    + "it may take a while)..." );

                // call dotnet sdk restore exe as an external process
                var toolArguments = new CommandLineBuilder();
                toolArguments.Append( "restore" );
                // Makes restore skip cached HTTP responses, so package feeds are queried afresh.
                toolArguments.Append( "--no-cache" );
                toolArguments.Append(depsProjPath);
                var toolArgumentsString = toolArguments.ToString( " ", true );

                // NUGET_PACKAGES sends the downloaded packages to the dependency directory instead
                // of the user's global cache. DOTNET_SKIP_FIRST_TIME_EXPERIENCE skips the SDK's
                // first-run setup, and the tool runs in the project's folder.
                if ( ToolInvocationHelper.InvokeTool(
                    this.buildClient.Logger,
                    "dotnet.exe",
                    toolArgumentsString,
                    depsProjDirectory,
                    cancellationToken,
                    ("NUGET_PACKAGES", packagesRestoreDirectory),
                    ("DOTNET_SKIP_FIRST_TIME_EXPERIENCE", "True") ) )
                {
                    // The touch file is written only after success and stays empty, since only its
                    // write time is compared.
                    File.WriteAllText(touchFilePath, "");

                    this.buildClient.Logger.LogMessage(
                        "Compiler depedencies restored successfully." );

                    return true;
                }
                else
                {
                    this.buildClient.Logger.LogError(
                        "Restore of compiler dependencies failed. "
                        + $"To disable compiler dependencies restore use PostSharpDependenciesRestoreDisabled=True MSBuild property." );

                    return false;
                }
            }
        }

        /// <summary>
        /// Logs each Id and Version in manifest order, needing the same attributes as the project
        /// generation.
        /// </summary>
        private void PrintDependencyList( XDocument dependencies )
        {
            this.buildClient.Logger.LogMessage(
                "PostSharp requires following packages to be present in global package cache "
                + $"or PostSharp build-time dependency directory (\"{this.buildClient.BuildTimeDependencyDirectory}\"):" );

            foreach ( var dependency in dependencies.Root.Elements( "Dependency" ) )
            {
                var dependencyName = dependency.Attribute( "Id" )!.Value;
                var dependencyVersion = dependency.Attribute( "Version" )!.Value;

                this.buildClient.Logger.LogMessage(
                    $"    Package Id \"{dependencyName}\", " + $"Version \"{dependencyVersion}\"" );
            }
        }

        /// <summary>
        /// Patch and revision are dropped, e.g. 3.1.22 gives .NETCoreApp 3.1, so every patch of a
        /// runtime shares one restore.
        /// </summary>
        private NuGetFramework DetermineRestoreFramework( NuGetVersion runtimeVersion )
        {
            var framework = new NuGetFramework(
                ".NETCoreApp",
                new Version( runtimeVersion.Major, runtimeVersion.Minor, 0, 0 ) );

            return framework;
        }
    }
}
