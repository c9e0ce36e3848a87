/*
 * Builds a runtimeconfig.json and a deps.json for one runtime framework from a project's NuGet
 * assets file, the host compiler's deps.json and any extra deps.json files, and caches both beside
 * the assets file or in the intermediate directory. Generate drives the whole process: it compares
 * each cached file's timestamp with the assets file's and rebuilds only the stale ones. For
 * deps.json it turns each source into a DependencySet, merges the sets into one entry per package
 * name, and removes runtime images for which the runtime directory holds a newer assembly version.
 * It then serializes the result. Every input path, setting and log message goes through the
 * IBuildClient passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using PostSharp.Compiler.Client;
using NuGet.Frameworks;
using NuGet.Versioning;

namespace PostSharp.MSBuild.NetCore
{
    /// <summary>
    /// The runtime framework name is part of both cache paths, so Generate calls with different
    /// names read and write different files.
    /// </summary>
    internal class ProjectDepsBuilder
    {
        /// <summary>
        /// Source of the assets file path, the intermediate and dependency directories, the extra
        /// deps files, the probing paths and the logger. It is set once in the constructor and only
        /// read afterwards.
        /// </summary>
        private readonly IBuildClient buildClient;

        /// <summary>
        /// The runtimeconfig.json cache path is a fixed prefix, the short folder name of the
        /// client's target framework and the runtime framework name, joined by dots. Example:
        /// target "net6.0" and name "Microsoft.NETCore.App" give a file name ending
        /// ".net6.0.Microsoft.NETCore.App.runtimeconfig.json". The file goes in the assets file's
        /// directory when an assets file path is set, otherwise in the intermediate directory.
        /// </summary>
        private string GetRuntimeConfigPath( string runtimeFrameworkName )
        {
            // Parsing and then taking the short folder name round-trips the target, e.g. "net6.0"
            // parses to .NETCoreApp,Version=v6.0 and comes back as "net6.0".
            var targetFramework = NuGetFramework.Parse( this.buildClient.TargetFramework, DefaultFrameworkNameProvider.Instance );

            if ( this.buildClient.ProjectAssetsFile != null )
            {
                return Path.Combine(
                    Path.GetDirectoryName( this.buildClient.ProjectAssetsFile ),
                    "postsharp.2f116ae." + targetFramework?.GetShortFolderName() + "." + runtimeFrameworkName + ".runtimeconfig.json" );
            }
            else
            {
                return Path.Combine(
                    this.buildClient.IntermediateDirectory,
                    "postsharp.2f116ae." + targetFramework?.GetShortFolderName() + "." + runtimeFrameworkName + ".runtimeconfig.json" );
            }
        }

        /// <summary>
        /// Uses the same naming and directory rule as GetRuntimeConfigPath, but ends in
        /// ".deps.json". Generate treats the two paths as a pair: it skips work only when both
        /// files are current.
        /// </summary>
        private string GetDepsJsonPath( string runtimeFrameworkName )
        {
            var targetFramework = NuGetFramework.Parse( this.buildClient.TargetFramework, DefaultFrameworkNameProvider.Instance );

            if ( this.buildClient.ProjectAssetsFile != null )
            {
                return Path.Combine(
                    Path.GetDirectoryName( this.buildClient.ProjectAssetsFile ),
                    "postsharp.2f116ae." + targetFramework?.GetShortFolderName() + "." + runtimeFrameworkName + ".deps.json" );
            }
            else
            {
                return Path.Combine(
                    this.buildClient.IntermediateDirectory,
                    "postsharp.2f116ae." + targetFramework?.GetShortFolderName() + "." + runtimeFrameworkName + ".deps.json" );
            }
        }

        public ProjectDepsBuilder( IBuildClient buildClient )
        {
            this.buildClient = buildClient;
        }

        /// <summary>
        /// Returns true together with the paths of the files it generated or found current. On
        /// failure it logs an error and returns false with both paths null. With no assets file and
        /// NoProjectAssetsFile set, only the runtimeconfig path is returned. runtimeFramework
        /// chooses among framework-specific assets and names the single target written to
        /// deps.json. targetFramework chooses which RID-less restore target is read from the assets
        /// file. runtimeDirectory is searched for the framework's own assemblies during pruning.
        /// Exceptions are caught and reported as false.
        /// </summary>
        public bool Generate(
            string runtimeFrameworkName,
            string compilerDepsFilePath,
            string runtimeDirectory,
            NuGetFramework runtimeFramework,
            NuGetFramework targetFramework,
            out string? projectRuntimeConfigPath,
            out string? projectDepsFilePath )
        {
            // The stopwatch runs across the whole call, including early returns. The finally block
            // logs the same elapsed time under two messages.
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();

                this.buildClient.Logger.LogDiagnosticMessage( "Generating *.deps.json and *.runtimeconfig.json." );

                // The inputs are logged before any check, so they appear in the log even when a
                // later check fails.
                this.buildClient.Logger.LogDiagnosticMessage( "Input project.assets.json path: " + this.buildClient.ProjectAssetsFile );
                this.buildClient.Logger.LogDiagnosticMessage( "Input host deps.json path: " + compilerDepsFilePath );
                this.buildClient.Logger.LogDiagnosticMessage( "Input additional deps.json paths: " + this.buildClient.AdditionalDepsFiles );
                this.buildClient.Logger.LogDiagnosticMessage( "Input additional probe paths: " + this.buildClient.AdditionalProbingPaths );

                // Both cache paths are computed up front. Every successful return uses them,
                // whether the files were just written or were already current.
                string cachedRuntimeConfigJsonPath = this.GetRuntimeConfigPath( runtimeFrameworkName );
                string cachedDepsJsonPath = this.GetDepsJsonPath( runtimeFrameworkName );

                this.buildClient.Logger.LogDiagnosticMessage( "Output deps.json path: " + cachedDepsJsonPath );
                this.buildClient.Logger.LogDiagnosticMessage( "Output runtimeconfig.json path: " + cachedRuntimeConfigJsonPath );
                this.buildClient.Logger.LogDiagnosticMessage( "Using runtime framework " + runtimeFramework.DotNetFrameworkName + "." );

                // Stays null when the setting is empty or whitespace. Otherwise the setting is
                // split on ';' and empty entries are kept, so "a;;b" gives "a", "", "b".
                string[]? additionalProbePaths = null;

                if ( !string.IsNullOrWhiteSpace( this.buildClient.AdditionalProbingPaths ) )
                {
                    additionalProbePaths = this.buildClient.AdditionalProbingPaths.Split( ';' );
                }

                // Writes a runtimeconfig.json without reading any assets file. Its probing paths
                // are the additional probing paths followed by the client's dependency directory.
                // The directory is created first; CreateDirectory does nothing if it already
                // exists. When no probing path is available at all,
                // CreateRuntimeConfigJsonFromAssetsFile returns null and nothing is written.
                void WriteFallbackRuntimeConfig()
                {
                    var runtimeConfigFromAssetsFile = this.CreateRuntimeConfigJsonFromAssetsFile(
                        runtimeFrameworkName,
                        null,
                        buildClient.DependencyDirectory,
                        additionalProbePaths,
                        runtimeFramework );
                    Directory.CreateDirectory( Path.GetDirectoryName( cachedRuntimeConfigJsonPath ) );

                    if ( runtimeConfigFromAssetsFile != null )
                    {
                        this.SerializeRuntimeConfigJson( runtimeConfigFromAssetsFile, cachedRuntimeConfigJsonPath );
                    }
                }

                // A null assets file setting and a path to a file that does not exist are handled
                // the same way. This is an error unless the client sets NoProjectAssetsFile. In
                // that case the fallback runtimeconfig.json is rewritten on every call, with no
                // timestamp check, and no deps.json path is returned.
                if ( this.buildClient.ProjectAssetsFile == null || !File.Exists( this.buildClient.ProjectAssetsFile ) )
                {
                    if ( !this.buildClient.NoProjectAssetsFile )
                    {
                        this.buildClient.Logger.LogError( "Project assets file is missing or not set." );
                        projectRuntimeConfigPath = null;
                        projectDepsFilePath = null;

                        return false;
                    }

                    WriteFallbackRuntimeConfig();

                    projectRuntimeConfigPath = cachedRuntimeConfigJsonPath;
                    projectDepsFilePath = null;

                    return true;
                }

                this.buildClient.Logger.LogDiagnosticMessage( "Using target framework " + targetFramework.DotNetFrameworkName + "." );

                // A cached file counts as current when it exists and was last written no earlier
                // than the assets file. Example: an assets file written at 10:00:05 and a
                // deps.json written at 10:00:03 means deps.json is rebuilt; equal times keep it.
                // Only the assets file's time is compared.
                bool isRuntimeConfigUpToDate = File.Exists( cachedRuntimeConfigJsonPath )
                                               && File.GetLastWriteTimeUtc( cachedRuntimeConfigJsonPath ) >= File.GetLastWriteTimeUtc( this.buildClient.ProjectAssetsFile );

                bool isDepsJsonUpToDate = File.Exists( cachedDepsJsonPath )
                                          && File.GetLastWriteTimeUtc( cachedDepsJsonPath ) >= File.GetLastWriteTimeUtc( this.buildClient.ProjectAssetsFile );

                // When both files are current, the assets file is not parsed at all, which is the
                // cheap path for repeated builds.
                if ( isDepsJsonUpToDate && isRuntimeConfigUpToDate )
                {
                    this.buildClient.Logger.LogDiagnosticMessage(
                        "Both *.deps.json and *.runtimeconfig.json are up to date." );
                    projectRuntimeConfigPath = cachedRuntimeConfigJsonPath;
                    projectDepsFilePath = cachedDepsJsonPath;

                    return true;
                }

                // DeserializeAssetsFile returns null instead of throwing, so a corrupt file
                // reaches the version check below. Only format version 3 is accepted. A null
                // result and any other version share one error message, which shows the version
                // when one was read.
                var assetsFile = this.DeserializeAssetsFile( this.buildClient.ProjectAssetsFile );

                if ( assetsFile == null || assetsFile.Version != 3 )
                {
                    this.buildClient.Logger.LogError(
                        $"Unable to deserialize project assets file (file version if exists: {assetsFile?.Version})." );
                    projectRuntimeConfigPath = null;
                    projectDepsFilePath = null;

                    return false;
                }

                // At least one restore target is needed; later lookups pick a specific target by
                // framework and a null RID.
                if ( assetsFile.Targets == null || assetsFile.Targets.Count == 0 )
                {
                    this.buildClient.Logger.LogError( "Project assets file contains no target frameworks." );
                    projectRuntimeConfigPath = null;
                    projectDepsFilePath = null;

                    return false;
                }

                // Each file is rebuilt on its own, so a stale runtimeconfig.json is regenerated
                // while a current deps.json is left untouched, and vice versa. Here the parsed
                // assets file is passed in. The probing paths are then the additional probing
                // paths, then the assets file's package folders, then the dependency directory.
                if ( !isRuntimeConfigUpToDate )
                {
                    this.buildClient.Logger.LogDiagnosticMessage(
                        "*.runtimeconfig.json is not present or up-to-date, will generate it." );
                    var runtimeConfigFromAssetsFile = this.CreateRuntimeConfigJsonFromAssetsFile(
                        runtimeFrameworkName,
                        assetsFile,
                        buildClient.DependencyDirectory,
                        additionalProbePaths,
                        runtimeFramework );
                    this.SerializeRuntimeConfigJson( runtimeConfigFromAssetsFile, cachedRuntimeConfigJsonPath );
                }

                if ( !isDepsJsonUpToDate )
                {
                    this.buildClient.Logger.LogDiagnosticMessage(
                        "*.deps.json is not present or up-to-date, will generate it." );

                    // The order in which sets are added matters to Merge. When two sets offer the
                    // same package name, version and framework, the set added first wins. The
                    // order is: host compiler deps.json, the assets target graph, the assets
                    // library files, then the extra deps.json files in the order they are listed.
                    var dependencySets = new List<DependencySet>();

                    // The host compiler deps.json is optional. A missing path or file is skipped
                    // without a message, and a parse failure is logged only as a diagnostic
                    // warning inside DeserializeDepsFile.
                    if ( compilerDepsFilePath != null && File.Exists( compilerDepsFilePath ) )
                    {
                        var hostCompilerDepsFile = this.DeserializeDepsFile( compilerDepsFilePath );

                        if ( hostCompilerDepsFile != null )
                        {
                            // This finds the framework in the host file that is nearest to
                            // runtimeFramework. GetDependenciesFromDepsFile uses it only when the
                            // file's runtime target has no name; otherwise the named target is
                            // read.
                            var nearestTargetFramework = NuGetFrameworkUtility.GetNearest(
                                hostCompilerDepsFile.Targets.Keys,
                                runtimeFramework,
                                x => x );
                            var compilerDependencySet = this.GetDependenciesFromDepsFile(
                                hostCompilerDepsFile,
                                nearestTargetFramework );

                            if ( compilerDependencySet != null )
                            {
                                dependencySets.Add( compilerDependencySet );
                            }
                        }
                    }

                    // Two sets come from the assets file. This one follows the restore target's
                    // resolved graph, records each package's declared dependencies and is tagged
                    // with targetFramework. The next one scans each package's file list for the
                    // assets nearest to runtimeFramework and is tagged with runtimeFramework. In
                    // Merge, the runtimeFramework tag is the nearer one whenever the two
                    // frameworks differ and the same package version appears in both sets.
                    var referencedDependencySet = this.GetDependenciesFromTargetFramework( assetsFile, targetFramework );

                    if ( referencedDependencySet != null )
                    {
                        dependencySets.Add( referencedDependencySet );
                    }

                    var runtimeDependencySet = this.GetDependenciesFromLibraryList(
                        assetsFile,
                        targetFramework,
                        runtimeFramework );

                    if ( runtimeDependencySet != null )
                    {
                        dependencySets.Add( runtimeDependencySet );
                    }

                    // Extra deps.json paths are split on ';'. Blank entries and paths to missing
                    // files are skipped without a message. Every file that parses adds one set,
                    // taken from its own runtime target or from its target nearest to
                    // runtimeFramework.
                    if ( this.buildClient.AdditionalDepsFiles != null )
                    {
                        var additionalDepsFilePaths = this.buildClient.AdditionalDepsFiles.Split( ';' );

                        for ( var i = 0; i < additionalDepsFilePaths.Length; i++ )
                        {
                            if ( string.IsNullOrWhiteSpace( additionalDepsFilePaths[i] ) || !File.Exists( additionalDepsFilePaths[i] ) )
                            {
                                continue;
                            }

                            var hostCompilerDepsFile = this.DeserializeDepsFile( additionalDepsFilePaths[i] );

                            if ( hostCompilerDepsFile != null )
                            {
                                var nearestTargetFramework = NuGetFrameworkUtility.GetNearest(
                                    hostCompilerDepsFile.Targets.Keys,
                                    runtimeFramework,
                                    x => x );
                                var theSet = this.GetDependenciesFromDepsFile(
                                    hostCompilerDepsFile,
                                    nearestTargetFramework );
                                dependencySets.Add( theSet );
                            }
                        }
                    }

                    // Merge keeps one dependency per name, and PruneRuntimeAssemblies then edits
                    // those chosen entries in place. Only after both steps is the deps.json model
                    // built and written. Pruning therefore acts only on the entries that survive
                    // the merge.
                    var mergedDependencySet = Merge( runtimeFramework, dependencySets );
                    PruneRuntimeAssemblies( mergedDependencySet, runtimeDirectory );

                    var depsFileFromDependencySet = this.CreateDepsFileFromDependencySet(
                        mergedDependencySet,
                        runtimeFramework );
                    this.SerializeDepsFile( depsFileFromDependencySet, cachedDepsJsonPath );
                }

                projectRuntimeConfigPath = cachedRuntimeConfigJsonPath;
                projectDepsFilePath = cachedDepsJsonPath;

                return true;
            }
            catch ( Exception e )
            {
                // Exceptions from anywhere in the process land here, including those thrown while
                // writing either file. The build receives false and null paths instead of the
                // exception.
                this.buildClient.Logger.LogError( $"Exception while generating deps.json: {e}" );
                projectRuntimeConfigPath = null;
                projectDepsFilePath = null;

                return false;
            }
            finally
            {
                stopwatch.Stop();
                this.buildClient.Logger.LogDiagnosticMessage( $"File access took in total {stopwatch.ElapsedMilliseconds} ms." );
                this.buildClient.Logger.LogDiagnosticMessage( $"Generating of deps.json finished after {stopwatch.ElapsedMilliseconds} ms." );
            }
        }

        /// <summary>
        /// Tries each package folder in order and returns the first path of the form
        /// folder/name/normalized version/relative path that exists, or null if none does. Example:
        /// folders "/a" and "/b", name "foo", version 1.0 and "lib/net6.0/foo.dll" try
        /// "/a/foo/1.0.0/lib/net6.0/foo.dll" first. The name is used as passed, without
        /// lower-casing.
        /// </summary>
        private static string? GetPackageAssemblyPath( string[] packageFolders, string packageName, SemanticVersion packageVersion, string relativePath )
        {
            string? path = null;

            foreach ( var packageFolder in packageFolders )
            {
                var dependencyPath = Path.Combine( packageFolder, packageName, packageVersion.ToNormalizedString(), relativePath );

                if ( !File.Exists( dependencyPath ) )
                {
                    continue;
                }

                path = dependencyPath;
                break;
            }

            return path;
        }

        /// <summary>
        /// Decides which names the dependency collection skips. All comparisons ignore case. A name
        /// is skipped if it exactly matches one of the listed PostSharp, NETStandard, .NET Core
        /// host and platform, desktop or ASP.NET Core names, or if it begins with "runtime.".
        /// Example: "runtime.win-x64.Foo" and "NETSTANDARD.LIBRARY" return true, while
        /// "runtimes.Foo" and "PostSharp.Patterns" return false.
        /// </summary>
        private static bool IsDependencyImplicit( string dependencyName )
        {
            if ( StringComparer.OrdinalIgnoreCase.Equals( dependencyName, "PostSharp" )
                 || StringComparer.OrdinalIgnoreCase.Equals( dependencyName, "PostSharp.Redist" )
                 || StringComparer.OrdinalIgnoreCase.Equals( dependencyName, "PostSharp.Compiler.Engine" )
                 || StringComparer.OrdinalIgnoreCase.Equals( dependencyName, "PostSharp.Compiler.Common" )
                 || StringComparer.OrdinalIgnoreCase.Equals( dependencyName, "PostSharp.Compiler.Hosting" )
                 || StringComparer.OrdinalIgnoreCase.Equals( dependencyName, "PostSharp.Compiler.Settings" ) )
            {
                return true;
            }

            if ( dependencyName.StartsWith( "runtime.", StringComparison.OrdinalIgnoreCase ) )
            {
                return true;
            }

            if ( StringComparer.OrdinalIgnoreCase.Equals( dependencyName, "NETStandard.Library" ) )
            {
                return true;
            }

            if ( StringComparer.OrdinalIgnoreCase.Equals( dependencyName, "Microsoft.NETCore.App" ) )
            {
                return true;
            }

            if ( StringComparer.OrdinalIgnoreCase.Equals( dependencyName, "Microsoft.NETCore.Platforms" ) )
            {
                return true;
            }

            if ( StringComparer.OrdinalIgnoreCase.Equals( dependencyName, "Microsoft.NETCore.DotNetAppHost" ) )
            {
                return true;
            }

            if ( StringComparer.OrdinalIgnoreCase.Equals( dependencyName, "Microsoft.NETCore.DotNetHostPolicy" ) )
            {
                return true;
            }

            if ( StringComparer.OrdinalIgnoreCase.Equals( dependencyName, "Microsoft.NETCore.DotNetHostResolver" ) )
            {
                return true;
            }

            if ( StringComparer.OrdinalIgnoreCase.Equals( dependencyName, "Microsoft.WindowsDesktop.App" ) )
            {
                return true;
            }

            if ( StringComparer.OrdinalIgnoreCase.Equals( dependencyName, "Microsoft.AspNetCore.App" ) )
            {
                return true;
            }

            if ( StringComparer.OrdinalIgnoreCase.Equals( dependencyName, "Microsoft.AspNetCore.All" ) )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the name is compared; the version plays no part.
        /// </summary>
        private static bool IsDependencyImplicit( NameVersionPair dependency )
        {
            return IsDependencyImplicit( dependency.Name );
        }

        /// <summary>
        /// Builds a set from the assets file's RID-less restore target for targetFramework. Returns
        /// null rather than an empty set when the file has no package folders or no such target,
        /// and Generate then adds no set. Each package gets its runtime images from the target's
        /// runtime and runtimeTargets lists, checked against files in the restored package folder.
        /// Each entry also gets its direct dependencies, resolved to the versions chosen in the
        /// same target. Project references are kept without a path or images.
        /// </summary>
        private DependencySet GetDependenciesFromTargetFramework(
            AssetsFile assetsFile,
            NuGetFramework targetFramework )
        {
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();

                this.buildClient.Logger.LogDiagnosticMessage( $"Getting dependencies from project assets file for {targetFramework}." );

                // Get absolute paths to a directory with NuGet packages.
                var packageFolders = assetsFile.PackageFolders.ToArray();

                // Additional probing paths are appended after the assets file's folders, so a
                // package present in both is found in the assets file's folder first.
                if ( packageFolders == null || packageFolders.Length == 0 )
                {
                    this.buildClient.Logger.LogVerbose( "Assets file contains no package folders." );

                    return null;
                }

                if ( this.buildClient.AdditionalProbingPaths != null )
                {
                    var additionalProbingPaths = this.buildClient.AdditionalProbingPaths.Split( ';' );
                    packageFolders = packageFolders.Concat( additionalProbingPaths ).ToArray();
                }

                // The key pairs the framework with a null RID, which selects the target without a
                // runtime identifier. RID-specific targets, such as one for win-x64, are not read
                // here.
                var restoredFramework = new FrameworkRidPair( targetFramework, null );

                if ( !assetsFile.Targets.ContainsKey( restoredFramework ) )
                {
                    this.buildClient.Logger.LogVerbose(
                        "Assets file does not contain restore target for the target framework (may be rid-specific)." );

                    return null;
                }

                var result = new DependencySet( targetFramework, null );

                foreach ( var targetDependency in assetsFile.Targets[restoredFramework].Dependencies )
                {
                    this.buildClient.Logger.LogDiagnosticMessage( $"Processing dependency \"{targetDependency.Key}\"." );

                    TargetDependency? resultDependency = null;

                    // Implicit names are skipped before the library lookup, so they never appear
                    // in the set.
                    if ( IsDependencyImplicit( targetDependency.Key ) )
                    {
                        this.buildClient.Logger.LogVerbose( "Skipping implicit dependency." );

                        continue;
                    }

                    var library = assetsFile.Libraries[targetDependency.Key];

                    // A project reference keeps only its id: it has no package path, is not
                    // serviceable and has no hash. It still receives package dependencies in the
                    // step after this branch.
                    if ( targetDependency.Value.Type == "project" )
                    {
                        this.buildClient.Logger.LogVerbose( "This is project a dependency." );
                        resultDependency = new TargetDependency(
                            TargetDependencyKind.Project,
                            targetDependency.Key,
                            null,
                            false,
                            null,
                            null );

                        if ( !string.IsNullOrWhiteSpace( targetDependency.Value.Framework ) )
                        {
                            var parsedFramework = NuGetFramework.ParseFrameworkName(
                                targetDependency.Value.Framework,
                                DefaultFrameworkNameProvider.Instance );
                        }
                    }
                    else
                    {
                        // Only "project" and "package" types are handled; any other type skips the
                        // dependency before a node is created.
                        if ( targetDependency.Value.Type != "package" )
                        {
                            continue;
                        }

                        this.buildClient.Logger.LogVerbose( "This is package dependency." );

                        string? dependencyPackageAbsolutePath = null;

                        // Packages are looked up at folder/lower-cased id/normalized version, the
                        // layout of NuGet's global packages folder. The first folder that has that
                        // directory wins. Example: Newtonsoft.Json 13.0.1 is looked for at
                        // "<folder>/newtonsoft.json/13.0.1".
                        foreach ( var packageFolder in packageFolders )
                        {
                            string dependencyPath = Path.Combine(
                                packageFolder,
                                targetDependency.Key.Name.ToLowerInvariant(),
                                targetDependency.Key.Version.ToNormalizedString() );

                            if ( !Directory.Exists( dependencyPath ) )
                            {
                                continue;
                            }

                            dependencyPackageAbsolutePath = dependencyPath;

                            break;
                        }

                        // A package whose directory is not found in any folder is logged as a
                        // recoverable error and left out of the set. The message lists only the
                        // assets file's folders, not the extra probing paths.
                        if ( dependencyPackageAbsolutePath == null )
                        {
                            this.buildClient.Logger.LogRecoverableError(
                                $"Couldn't locate restored package {targetDependency.Key} on in package repositories used during NuGet restore {string.Join("; ", assetsFile.PackageFolders)}" );

                            continue;
                        }

                        // This is the first library file ending in "nupkg.sha512", relative to the
                        // package directory, such as "foo.1.0.0.nupkg.sha512". It is null when no
                        // such file exists.
                        var signaturePath = library.Files.FirstOrDefault(
                            x => x.EndsWith( "nupkg.sha512", StringComparison.OrdinalIgnoreCase ) );

                        // Package entries are always marked serviceable and carry the library's
                        // relative path and SHA-512 value from the assets file.
                        resultDependency = new TargetDependency(
                            TargetDependencyKind.Package,
                            targetDependency.Key,
                            library.Path,
                            true,
                            library.Sha512,
                            signaturePath );

                        // Runtime and RuntimeTargets are combined; a null side contributes no
                        // keys, so the sequence is empty when both are null.
                        var runtimeDependenciesKeys =
                            ( targetDependency.Value.Runtime ?? Enumerable.Empty<string>() )
                            .Concat( targetDependency.Value.RuntimeTargets?.Keys ?? Enumerable.Empty<string>() );

                        foreach ( var runtimeDependencyKey in runtimeDependenciesKeys )
                        {
                            this.buildClient.Logger.LogVerbose( "Processing " + runtimeDependencyKey + "." );

                            // "_._" is NuGet's marker for an intentionally empty asset folder, and
                            // hash files are not images, so both are skipped. Keys that do not
                            // exist under the package directory, or that
                            // TargetDependencyImage.TryCreate rejects, are also skipped.
                            if ( runtimeDependencyKey.EndsWith( "_._", StringComparison.OrdinalIgnoreCase )
                                 || runtimeDependencyKey.EndsWith( ".sha512", StringComparison.OrdinalIgnoreCase ) )
                            {
                                continue;
                            }

                            var path = Path.Combine( dependencyPackageAbsolutePath, runtimeDependencyKey );

                            if ( !File.Exists( path ) )
                            {
                                this.buildClient.Logger.LogVerbose( $"{runtimeDependencyKey} is not a runtime dependency." );

                                continue;
                            }

                            if ( !TargetDependencyImage.TryCreate( path, runtimeDependencyKey, out var imageDependency ) )
                            {
                                this.buildClient.Logger.LogVerbose( $"{runtimeDependencyKey} is not a runtime dependency." );

                                continue;
                            }

                            // Images are keyed by their path relative to the package directory,
                            // such as "lib/net6.0/Foo.dll".
                            resultDependency.RuntimeDependencies.Add( runtimeDependencyKey, imageDependency );
                        }
                    }

                    // Maps each name in the restore target to its resolved version. It is used to
                    // turn declared version ranges into concrete versions.
                    var packageVersionDictionary = assetsFile.Targets[restoredFramework]
                        .Dependencies.Keys.ToDictionary( x => x.Name, x => x.Version );

                    if ( targetDependency.Value.Dependencies != null )
                    {
                        // A declared dependency is kept only if it is not implicit, it appears in
                        // the restore target, and its declared range accepts the resolved version.
                        // It is recorded with the resolved version, not the range. Example: a
                        // range of at least 12.0.1 with 13.0.1 resolved records Newtonsoft.Json
                        // 13.0.1; with 11.0.2 resolved, the entry would be dropped.
                        foreach ( var packageDependencyPair in targetDependency.Value.Dependencies )
                        {
                            if ( IsDependencyImplicit( packageDependencyPair.Key ) )
                            {
                                continue;
                            }

                            if ( !packageVersionDictionary.TryGetValue( packageDependencyPair.Key, out var minLibraryVersion ) )
                            {
                                continue;
                            }

                            if ( !packageDependencyPair.Value.Satisfies( minLibraryVersion ) )
                            {
                                continue;
                            }

                            resultDependency.PackageDependencies.Add(
                                packageDependencyPair.Key,
                                new NameVersionPair( packageDependencyPair.Key, minLibraryVersion ) );
                        }
                    }

                    // resultDependency is never null here, because every branch that leaves it
                    // unset ends with continue.
                    result.Dependencies.Add( resultDependency );
                }

                return result;
            }
            finally
            {
                stopwatch.Stop();
                this.buildClient.Logger.LogDiagnosticMessage( $"Creating dependency set from target framework took {stopwatch.ElapsedMilliseconds} ms." );
            }
        }

        /// <summary>
        /// Converts a parsed deps.json into a set for one of its targets. The target is the one
        /// named by the file's runtime target; runtimeFramework is used only when that name is
        /// absent. The set carries the runtime target's signature. Libraries missing from the
        /// library section, or of a type other than project or package, are skipped. Runtime
        /// entries become Lib images without a framework or RID. RuntimeTargets entries become
        /// RuntimeLib or RuntimeNative images, with the framework taken from the path and the RID
        /// from the entry.
        /// </summary>
        private DependencySet GetDependenciesFromDepsFile(
            DepsFile depsFile,
            NuGetFramework runtimeFramework )
        {
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();

                NuGetFramework nearestTargetFramework = null;

                if ( depsFile.RuntimeTarget.Name != null )
                {
                    nearestTargetFramework = depsFile.RuntimeTarget.Name;
                }

                if ( nearestTargetFramework == null )
                {
                    nearestTargetFramework = runtimeFramework;
                }

                var dependencySet = new DependencySet( nearestTargetFramework, depsFile.RuntimeTarget.Signature );

                foreach ( var targetDependency in depsFile.Targets[nearestTargetFramework].Dependencies )
                {
                    if ( !depsFile.Libraries.TryGetValue( targetDependency.Key, out var dependencyDepsFileLibrary ) )
                    {
                        this.buildClient.Logger.LogDiagnosticWarning(
                            $"Dependency \"{targetDependency.Key}\" in deps.json is missing in library section and will be skipped." );

                        continue;
                    }

                    TargetDependencyKind kind;

                    switch ( dependencyDepsFileLibrary.Type )
                    {
                        case "project":
                            kind = TargetDependencyKind.Project;

                            break;

                        case "package":
                            kind = TargetDependencyKind.Package;

                            break;

                        default:
                            continue;
                    }

                    var dependency = new TargetDependency(
                        kind,
                        targetDependency.Key,
                        dependencyDepsFileLibrary.Path,
                        dependencyDepsFileLibrary.Serviceable,
                        dependencyDepsFileLibrary.Sha512,
                        dependencyDepsFileLibrary.HashPath );

                    // The node is added before its images are filled in; later skips of individual
                    // images leave the dependency itself in the set.
                    dependencySet.Dependencies.Add( dependency );

                    // Package dependencies are copied as written in the deps.json, keyed by name,
                    // without being checked against other entries.
                    foreach ( var packageDependency in targetDependency.Value.Dependencies )
                    {
                        dependency.PackageDependencies.Add( packageDependency.Name, packageDependency );
                    }

                    foreach ( var runtime in targetDependency.Value.Runtime )
                    {
                        if ( runtime.Key.EndsWith( "_._", StringComparison.Ordinal ) )
                        {
                            continue;
                        }

                        if ( !Version.TryParse( runtime.Value.FileVersion, out var fileVersion ) )
                        {
                            // Project dependencies have no file version - we don't need it except for pruning, and we
                            // prune based on primary dependencies, so dependency/native images do not need file version.
                            if ( kind != TargetDependencyKind.Project )
                            {
                                this.buildClient.Logger.LogDiagnosticWarning(
                                    $"Dependency \"{targetDependency.Key}\" in deps.json has invalid \"{runtime.Key}\" file version \"{runtime.Value.FileVersion}\" and will be skipped." );

                                continue;
                            }
                        }

                        // For a project entry whose file version did not parse, fileVersion is
                        // null here, because TryParse sets its out value to null on failure.
                        var image = new TargetDependencyImage(
                            runtime.Key,
                            TargetDependencyImageKind.Lib,
                            fileVersion,
                            runtime.Value.AssemblyVersion,
                            null,
                            null );
                        dependency.RuntimeDependencies.Add( runtime.Key, image );
                    }

                    foreach ( var runtimeTarget in targetDependency.Value.RuntimeTargets )
                    {
                        if ( runtimeTarget.Key.EndsWith( "_._", StringComparison.Ordinal ) )
                        {
                            continue;
                        }

                        // Unlike runtime entries, runtimeTargets entries need a parsable file
                        // version for every kind, projects included.
                        if ( !Version.TryParse( runtimeTarget.Value.FileVersion, out var fileVersion ) )
                        {
                            this.buildClient.Logger.LogDiagnosticWarning(
                                $"Dependency \"{targetDependency.Key}\" in deps.json has invalid \"{runtimeTarget.Key}\" file version \"{runtimeTarget.Value.FileVersion}\" and will be skipped." );

                            continue;
                        }

                        var assemblyVersion = runtimeTarget.Value.AssemblyVersion;

                        string runtimeIdentifier;
                        TargetDependencyImageKind imageKind;

                        // The relative path is split on '/' to find the folder that names the
                        // framework. The number of parts decides which index holds that folder.
                        var components = runtimeTarget.Key.Split( '/' );

                        switch ( runtimeTarget.Value.AssetType )
                        {
                            // "runtimes/win/lib/net6.0/Foo.dll" has five parts, and index 3,
                            // "net6.0", is taken as the framework folder. A native asset with five
                            // parts, such as "runtimes/win-x64/nativeassets/net6.0/foo.so", also
                            // uses index 3. A native asset with four parts uses index 2. Any other
                            // shape or asset type is warned about and skipped.
                            case "runtime" when components.Length == 5:
                                runtimeIdentifier = components[3];
                                imageKind = TargetDependencyImageKind.RuntimeLib;

                                break;

                            case "native" when components.Length == 4:
                                runtimeIdentifier = components[2];
                                imageKind = TargetDependencyImageKind.RuntimeNative;

                                break;

                            case "native" when components.Length == 5:
                                runtimeIdentifier = components[3];
                                imageKind = TargetDependencyImageKind.RuntimeNative;

                                break;

                            default:
                                this.buildClient.Logger.LogDiagnosticWarning(
                                    $"Dependency \"{targetDependency.Key}\" in deps.json has invalid path \"{runtimeTarget.Key}\"." );

                                continue;
                        }

                        // The chosen folder is parsed as a framework folder name. A null result
                        // skips the entry with a warning.
                        var targetFramework = NuGetFramework.ParseFolder( runtimeIdentifier );

                        if ( targetFramework == null )
                        {
                            this.buildClient.Logger.LogDiagnosticWarning(
                                $"Dependency \"{targetDependency.Key}\" in deps.json has invalid \"{runtimeTarget.Key}\" tfm \"{runtimeIdentifier}\"." );

                            continue;
                        }

                        var image = new TargetDependencyImage(
                            runtimeTarget.Key,
                            imageKind,
                            fileVersion,
                            assemblyVersion,
                            targetFramework,
                            runtimeTarget.Value.Rid );
                        dependency.RuntimeDependencies.Add( runtimeTarget.Key, image );
                    }
                }

                return dependencySet;
            }
            finally
            {
                stopwatch.Stop();
                this.buildClient.Logger.LogDiagnosticMessage( $"Creating dependency set from deps.json took {stopwatch.ElapsedMilliseconds} ms." );
            }
        }

        /// <summary>
        /// Builds a set by scanning every file listed for each package library in the RID-less
        /// restore target. For each category of asset it keeps only the framework folder nearest to
        /// runtimeFramework. The set is tagged with runtimeFramework, not with the restored
        /// framework. Returns null when the restore target is missing. Only runtime images are
        /// gathered here; the PackageDependencies of these nodes are left as created.
        /// </summary>
        private DependencySet GetDependenciesFromLibraryList(
            AssetsFile assetsFile,
            NuGetFramework restoredFramework,
            NuGetFramework runtimeFramework )
        {
            var result = new DependencySet( runtimeFramework, null );

            var restoredFrameworkPair = new FrameworkRidPair( restoredFramework, null );

            if ( !assetsFile.Targets.ContainsKey( restoredFrameworkPair ) )
            {
                this.buildClient.Logger.LogVerbose(
                    "Assets file does not contain restore target for the restored framework (possibly rid-specific-only which we don't expect)." );

                return null;
            }

            var restoreTarget = assetsFile.Targets[restoredFrameworkPair];

            this.buildClient.Logger.LogVerbose( "Creating dependency set from project.assets.json restored framework " + restoredFramework + " for runtime framework " + runtimeFramework + "." );

            foreach ( var dependency in restoreTarget.Dependencies )
            {
                this.buildClient.Logger.LogVerbose( $"Processing restored dependency {dependency.Key}." );

                // The type check here ignores case. Project references and any other non-package
                // types are skipped, so this set holds packages only.
                if ( !StringComparer.OrdinalIgnoreCase.Equals( dependency.Value.Type, "package" ) )
                {
                    this.buildClient.Logger.LogVerbose(
                        $"Skipping {dependency.Key} because dependency type in {dependency.Value.Type}." );

                    continue;
                }

                if ( !assetsFile.Libraries.TryGetValue( dependency.Key, out var library ) )
                {
                    this.buildClient.Logger.LogVerbose( $"Restored dependency {dependency.Key} does not have corresponding library dependency." );

                    continue;
                }

                string? dependencyPackageAbsolutePath = null;

                // Only the assets file's package folders are searched here; the additional probing
                // paths are not. The directory layout is the same as in
                // GetDependenciesFromTargetFramework.
                foreach ( var packageFolder in assetsFile.PackageFolders )
                {
                    string dependencyPath = Path.Combine(
                        packageFolder,
                        dependency.Key.Name.ToLowerInvariant(),
                        dependency.Key.Version.ToNormalizedString() );

                    if ( !Directory.Exists( dependencyPath ) )
                    {
                        continue;
                    }

                    dependencyPackageAbsolutePath = dependencyPath;

                    break;
                }

                if ( dependencyPackageAbsolutePath == null )
                {
                    this.buildClient.Logger.LogRecoverableError(
                        $"Couldn't locate restored package {dependency.Key} on in package repositories used during NuGet restore {string.Join("; ", assetsFile.PackageFolders)}" );

                    continue;
                }

                // Images are grouped by framework in three buckets: Lib, RuntimeLib, and
                // RuntimeNative with a framework. RuntimeNative images without a framework go to a
                // separate list that skips framework selection.
                var runtimeTargetedImages = new Dictionary<NuGetFramework, List<TargetDependencyImage>>();

                var assemblyImages = new Dictionary<NuGetFramework, List<TargetDependencyImage>>();

                var frameworkNativeImages = new Dictionary<NuGetFramework?, List<TargetDependencyImage>>();

                var runtimeImages = new List<TargetDependencyImage>();
                string? signatureBlobRelativePath = null;

                foreach ( var runtimeDependencyKey in library.Files )
                {
                    this.buildClient.Logger.LogVerbose( "Processing " + runtimeDependencyKey + "." );

                    if ( runtimeDependencyKey.EndsWith( "_._", StringComparison.OrdinalIgnoreCase ) )
                    {
                        continue;
                    }

                    // If a package lists more than one such file, the last one listed is kept.
                    if ( runtimeDependencyKey.EndsWith( ".sha512", StringComparison.OrdinalIgnoreCase ) )
                    {
                        this.buildClient.Logger.LogVerbose( $"{runtimeDependencyKey} is a signature file." );

                        // We assume hash file is only one in the package.
                        signatureBlobRelativePath = runtimeDependencyKey;

                        continue;
                    }

                    var path = Path.Combine( dependencyPackageAbsolutePath, runtimeDependencyKey );

                    if ( !File.Exists( path ) )
                    {
                        this.buildClient.Logger.LogVerbose( $"{runtimeDependencyKey} is not a runtime dependency." );

                        continue;
                    }

                    if ( !TargetDependencyImage.TryCreate( path, runtimeDependencyKey, out var imageDependency ) )
                    {
                        this.buildClient.Logger.LogVerbose( $"{runtimeDependencyKey} is not a runtime dependency." );

                        continue;
                    }

                    this.buildClient.Logger.LogVerbose(
                        $"{imageDependency.Path} is {imageDependency.Kind} dependency, rid={imageDependency.RuntimeIdentifier}, " +
                        $"tfm={imageDependency.TargetFramework?.GetShortFolderName()}, filever={imageDependency.FileVersion}, assemblyver={imageDependency.AssemblyVersion}.");

                    // Images of any kind other than these three are dropped.
                    switch ( imageDependency.Kind )
                    {
                        case TargetDependencyImageKind.Lib:
                            runtimeTargetedImages.GetOrAdd( imageDependency.TargetFramework ).Add( imageDependency );

                            break;

                        case TargetDependencyImageKind.RuntimeLib:
                            assemblyImages.GetOrAdd( imageDependency.TargetFramework ).Add( imageDependency );

                            break;

                        case TargetDependencyImageKind.RuntimeNative:
                            if ( imageDependency.TargetFramework != null )
                            {
                                frameworkNativeImages.GetOrAdd( imageDependency.TargetFramework )
                                    .Add( imageDependency );
                            }
                            else
                            {
                                runtimeImages.Add( imageDependency );
                            }

                            break;
                    }
                }

                // The package node is added even when no image was found, so a package with only
                // placeholder files still appears in the set.
                var dependencyNode = new TargetDependency(
                    TargetDependencyKind.Package,
                    dependency.Key,
                    library.Path,
                    true,
                    library.Sha512,
                    signatureBlobRelativePath );
                result.Dependencies.Add( dependencyNode );

                // GetNearest picks, among a bucket's framework keys, the one nearest and
                // compatible with runtimeFramework. Example: Lib images under netstandard2.0 and
                // net6.0 with runtime net8.0 give net6.0. If no key is compatible the result is
                // null, and that bucket contributes nothing.
                var resultRuntimeTargetFramework = runtimeTargetedImages.Count > 0
                    ? NuGetFrameworkUtility.GetNearest( runtimeTargetedImages.Keys, runtimeFramework, t => t )
                    : null;

                var resultFrameworkAssemblyFramework = assemblyImages.Count > 0
                    ? NuGetFrameworkUtility.GetNearest( assemblyImages.Keys, runtimeFramework, t => t )
                    : null;

                var resultFrameworkNativeFramework = frameworkNativeImages.Count > 0
                    ? NuGetFrameworkUtility.GetNearest( frameworkNativeImages.Keys, runtimeFramework, t => t )
                    : null;

                if ( resultRuntimeTargetFramework != null )
                {
                    foreach ( var image in runtimeTargetedImages[resultRuntimeTargetFramework] )
                    {
                        dependencyNode.RuntimeDependencies.Add( image.Path, image );
                    }
                }

                if ( resultFrameworkAssemblyFramework != null )
                {
                    foreach ( var image in assemblyImages[resultFrameworkAssemblyFramework] )
                    {
                        dependencyNode.RuntimeDependencies.Add( image.Path, image );
                    }
                }

                if ( resultFrameworkNativeFramework != null )
                {
                    foreach ( var image in frameworkNativeImages[resultFrameworkNativeFramework] )
                    {
                        dependencyNode.RuntimeDependencies.Add( image.Path, image );
                    }
                }

                // Native images without a framework folder are always added, whatever the runtime
                // framework.
                foreach ( var runtimeImage in runtimeImages )
                {
                    dependencyNode.RuntimeDependencies.Add( runtimeImage.Path, runtimeImage );
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps one dependency per package name across all sets: the highest version, then the set
        /// framework nearest to runtimeFramework among the sets offering that version, then the
        /// first entry in the order the sets were passed. Example: Foo 1.0 from a net6.0 set and
        /// Foo 1.2 from a netstandard2.0 set give Foo 1.2. The merged set is tagged with
        /// runtimeFramework and an empty signature.
        /// </summary>
        private static DependencySet Merge(
            NuGetFramework runtimeFramework,
            IEnumerable<DependencySet> dependencySets )
        {
            var result = new DependencySet( runtimeFramework, "" );
            var lookup = new Dictionary<string, Dictionary<NuGetVersion, Dictionary<NuGetFramework, List<TargetDependency>>>>();

            foreach ( var newSet in dependencySets )
            {
                foreach ( var newSetDependency in newSet.Dependencies )
                {
                    // Each entry is grouped by name, then by version, then by the framework of the
                    // set it came from. Entries whose name, version and framework all match share
                    // one list, in arrival order.
                    lookup.GetOrAdd( newSetDependency.Id.Name ).GetOrAdd( newSetDependency.Id.Version ).GetOrAdd( newSet.Framework ).Add( newSetDependency );
                }
            }

            foreach ( var id in lookup.Keys )
            {
                // Versions follow NuGet ordering, so 1.10.0 beats 1.9.0 and 1.0.0 beats
                // 1.0.0-beta.
                var targetVersion = lookup[id].Keys.Max();

                var targetFramework = NuGetFrameworkUtility.GetNearest(
                    lookup[id][targetVersion].Keys,
                    runtimeFramework,
                    t => t );

                // First() takes the entry from the earliest set, which is why Generate's order of
                // adding sets decides ties.
                result.Dependencies.Add( lookup[id][targetVersion][targetFramework].First() );
            }

            return result;
        }

        private void PruneRuntimeAssemblies( DependencySet dependencySet, string runtimeDirectory )
        {
            foreach ( var dependency in dependencySet.Dependencies )
            {
                HashSet<string>? toRemove = null;

                foreach ( var idPair in dependency.RuntimeDependencies )
                {
                    var relativePath = idPair.Key;
                    var assemblyFileVersion = idPair.Value.AssemblyVersion;

                    if ( assemblyFileVersion == null )
                    {
                        continue;
                    }

                    // Only the file name counts; the package's folder structure is dropped. For
                    // example, "lib/net6.0/Foo.dll" is checked against
                    // "<runtimeDirectory>/Foo.dll".
                    var runtimeFilePath = Path.Combine( runtimeDirectory, Path.GetFileName( relativePath ) );

                    if ( !File.Exists( runtimeFilePath ) )
                    {
                        continue;
                    }

                    // GetAssemblyName reads the assembly's identity from the file's metadata
                    // without loading it into the process.
                    var runtimeAssemblyName = AssemblyName.GetAssemblyName( runtimeFilePath );

                    if ( assemblyFileVersion >= runtimeAssemblyName.Version )
                    {
                        continue;
                    }

                    // Keys are gathered first and removed after the loop, because a dictionary
                    // cannot be changed while it is being enumerated. The set is created only when
                    // something needs removing.
                    toRemove ??= new HashSet<string>();
                    toRemove.Add( relativePath );
                }

                if ( toRemove != null )
                {
                    foreach ( var id in toRemove )
                    {
                        dependency.RuntimeDependencies.Remove( id );
                    }
                }
            }
        }

        /// <summary>
        /// Turns a set into the deps.json model. The model has one target named after
        /// runtimeFramework, plus one target entry and one library entry per dependency id. Each
        /// runtime image is routed to the runtime or runtimeTargets section, depending on whether
        /// it has a RID, a framework and an assembly version.
        /// </summary>
        private DepsFile CreateDepsFileFromDependencySet(
            DependencySet dependencySet,
            NuGetFramework runtimeFramework )
        {
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();
                var result = new DepsFile();

                // A null set signature is written as an empty string, so the runtime target always
                // has a signature value.
                result.RuntimeTarget = new DepsFileRuntimeTarget { Name = runtimeFramework, Signature = dependencySet.Signature ?? "" };

                var targetFrameworkList = result.Targets[runtimeFramework] = new DepsFileTarget();

                foreach ( var dependency in dependencySet.Dependencies )
                {
                    // Entries are assigned by id through the indexer, so a later dependency with
                    // the same id replaces an earlier one instead of throwing.
                    var targetFrameworkDependency = targetFrameworkList.Dependencies[dependency.Id] = new DepsFileDependency();

                    foreach ( var packageDependency in dependency.PackageDependencies )
                    {
                        targetFrameworkDependency.Dependencies.Add( packageDependency.Value );
                    }

                    targetFrameworkDependency.Runtime = new Dictionary<string, DepsFileRuntimeLibrarySpec>();
                    targetFrameworkDependency.RuntimeTargets = new Dictionary<string, DepsFileRuntimeTargetsLibrarySpec>();

                    foreach ( var runtimeDependency in dependency.RuntimeDependencies.Values )
                    {
                        // Images without a RID go to "runtime" with their file and assembly
                        // versions. Images with a RID but no framework, or no assembly version, go
                        // to "runtimeTargets" as native with only a file version. Images with a
                        // RID, a framework and an assembly version go to "runtimeTargets" as
                        // runtime. A null file version is written as null.
                        if ( runtimeDependency.RuntimeIdentifier == null )
                        {
                            targetFrameworkDependency.Runtime.Add(
                                runtimeDependency.Path,
                                new DepsFileRuntimeLibrarySpec
                                {
                                    FileVersion = runtimeDependency.FileVersion?.ToString(),
                                    AssemblyVersion = runtimeDependency.AssemblyVersion
                                } );
                        }
                        else if ( runtimeDependency.TargetFramework == null || runtimeDependency.AssemblyVersion == null )
                        {
                            targetFrameworkDependency.RuntimeTargets.Add(
                                runtimeDependency.Path,
                                new DepsFileRuntimeTargetsLibrarySpec
                                {
                                    Rid = runtimeDependency.RuntimeIdentifier,
                                    AssetType = "native",
                                    FileVersion = runtimeDependency.FileVersion?.ToString()
                                } );
                        }
                        else
                        {
                            targetFrameworkDependency.RuntimeTargets.Add(
                                runtimeDependency.Path,
                                new DepsFileRuntimeTargetsLibrarySpec
                                {
                                    Rid = runtimeDependency.RuntimeIdentifier,
                                    AssetType = "runtime",
                                    FileVersion = runtimeDependency.FileVersion?.ToString(),
                                    AssemblyVersion = runtimeDependency.AssemblyVersion
                                } );
                        }
                    }

                    // The library type is "package" or "project" according to the dependency kind,
                    // and null for any other kind. Sha512 is written empty, while HashPath is
                    // copied from the dependency.
                    var targetFrameworkLibrary = result.Libraries[dependency.Id] =
                       new DepsFileLibrary()
                       {
                           Path = dependency.Path,
                           Serviceable = dependency.Serviceable,
                           Type = dependency.Kind == TargetDependencyKind.Package ? "package" : dependency.Kind == TargetDependencyKind.Project ? "project" : null,
                           Sha512 = "",
                           HashPath = dependency.HashPath
                       };
                }

                return result;
            }
            finally
            {
                stopwatch.Stop();
                this.buildClient.Logger.LogDiagnosticMessage( $"Generating deps.json from dependency set took {stopwatch.ElapsedMilliseconds} ms." );
            }
        }

        private RuntimeConfigFile? CreateRuntimeConfigJsonFromAssetsFile(
            string runtimeFrameworkName,
            AssetsFile? assetsFile,
            string fallbackPackageDirectory,
            string[]? additionalProbePaths,
            NuGetFramework runtimeFramework )
        {
            var probePaths = Enumerable.Empty<string>();

            if ( additionalProbePaths != null )
            {
                probePaths = probePaths.Concat( additionalProbePaths );
            }

            if ( assetsFile?.PackageFolders != null )
            {
                probePaths = probePaths.Concat( assetsFile.PackageFolders );
            }

            // The fallback directory is appended last, so it is probed only after every other
            // path.
            if ( fallbackPackageDirectory != null )
            {
                probePaths = probePaths.Append(fallbackPackageDirectory);

            }

            // When an assets file is given, it is usually the source of the probing paths; with no
            // assets file, the additional paths and the fallback directory must supply at least
            // one.
            if ( probePaths == null || !probePaths.Any() )
            {
                this.buildClient.Logger.LogError( "Assets file contains no package folders." );

                return null;
            }

            return new RuntimeConfigFile()
            {
                RuntimeOptions = new RuntimeConfigRuntimeOptions
                {
                    Tfm = runtimeFramework.GetShortFolderName(),
                    Framework = new RuntimeConfigFramework
                    {
                        Name = runtimeFrameworkName,
                        Version =
                            $"{runtimeFramework.Version.Major}.{runtimeFramework.Version.Minor}.{runtimeFramework.Version.Revision}"
                    },
                    AdditionalProbingPaths = probePaths.ToArray()
                }
            };
        }

        /// <summary>
        /// Returns null instead of throwing when parsing fails. The exception is logged only as a
        /// diagnostic warning, and Generate turns a null result into its own error. The parse time
        /// is logged either way.
        /// </summary>
        private AssetsFile? DeserializeAssetsFile( string filePath )
        {
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();

                return AssetsFile.Deserialize( filePath );
            }
            catch ( Exception e )
            {
                this.buildClient.Logger.LogDiagnosticWarning( $"Exception while deserializing assets.json: {e}" );

                return null;
            }
            finally
            {
                stopwatch.Stop();
                this.buildClient.Logger.LogDiagnosticMessage( $"Parsing assets.json took {stopwatch.ElapsedMilliseconds} ms." );
            }
        }

        /// <summary>
        /// Behaves like DeserializeAssetsFile: parse failures become null with a diagnostic
        /// warning. Callers simply skip a deps.json that does not parse.
        /// </summary>
        private DepsFile? DeserializeDepsFile( string filePath )
        {
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();

                return DepsFile.Deserialize( filePath );
            }
            catch ( Exception e )
            {
                this.buildClient.Logger.LogDiagnosticWarning( $"Exception while deserializing deps.json: {e}" );

                return null;
            }
            finally
            {
                stopwatch.Stop();
                this.buildClient.Logger.LogDiagnosticMessage( $"Parsing deps.json took {stopwatch.ElapsedMilliseconds} ms." );
            }
        }

        /// <summary>
        /// Only timing is added here. Any exception from writing passes straight through to
        /// Generate's catch, which reports the whole run as failed.
        /// </summary>
        private void SerializeDepsFile( DepsFile file, string filePath )
        {
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();

                file.Serialize( filePath );
            }
            finally
            {
                stopwatch.Stop();
                this.buildClient.Logger.LogDiagnosticMessage( $"Generating deps.json took {stopwatch.ElapsedMilliseconds} ms." );
            }
        }

        /// <summary>
        /// Like SerializeDepsFile, this only times the write and lets exceptions reach Generate's
        /// catch.
        /// </summary>
        private void SerializeRuntimeConfigJson( RuntimeConfigFile file, string filePath )
        {
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();

                file.Serialize( filePath );
            }
            finally
            {
                stopwatch.Stop();
                this.buildClient.Logger.LogDiagnosticMessage( $"Generating runtimeconfig.json took {stopwatch.ElapsedMilliseconds} ms." );
            }
        }
    }
}
