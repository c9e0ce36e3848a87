/*
 * Restores the NuGet packages a compiler needs at build time. It also restores reference packs for
 * other target frameworks that a project's references point at. Both paths build a throwaway
 * SDK-style project under the cache directory and run the CLI's restore on it. Restore first
 * collects packages from every dependency source. It then builds a context name from framework,
 * SDK version, runtime identifier, source cache ids and an optional NuGet config hash, and skips
 * work while a touch file is newer than all inputs. Both public methods follow one order: check
 * the touch file, take a lock on the dependency directory, check again, write global.json,
 * nuget.config and the project, run restore, and write the touch file only on success.
 */
using NuGet.Frameworks;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace PostSharp.MSBuild.NetCore
{
	class BuildTimeDependencyRestorer
	{
		/// <summary>
		/// Source of every setting used here (disable flags, cache, dependency and project
		/// directories, lock timeout) and of the logger.
		/// </summary>
		readonly IBuildClient buildClient;
		/// <summary>
		/// Executable passed to ToolInvocationHelper.InvokeTool to run the restore command.
		/// </summary>
		readonly string netCoreCliCommand;
		/// <summary>
		/// Each source contributes packages, a cache id and input files to Restore; array order
		/// fixes the order of ids in the context name.
		/// </summary>
		readonly IBuildTimeDependencySource[] dependencySources;

		public BuildTimeDependencyRestorer( IBuildClient buildClient, string netCoreCliCommand, IBuildTimeDependencySource[] dependencySources )
		{
			this.buildClient = buildClient;
			this.netCoreCliCommand = netCoreCliCommand;
			this.dependencySources = dependencySources;
		}

		/// <summary>
		/// Returns true with a null path when restore is disabled, and true with the assets path
		/// when up to date or after a successful restore. Returns false with a null path when the
		/// SDK version is missing or the restore fails.
		/// </summary>
		public bool Restore( NuGetVersion sdkVersion, string nativeRuntimeIdentifier, string compilerToolsDirectory, NuGetFramework nativeFramework, out string? compilerAssetsJsonFilePath, CancellationToken cancellationToken )
		{
			NuGetFramework restoreFramework = this.DetermineRestoreFramework( sdkVersion, nativeFramework );

			if ( this.buildClient.DependencyRestoreDisabled )
			{
				this.buildClient.Logger.LogMessage( "Restoring compiler built-time dependencies is disabled." );
				compilerAssetsJsonFilePath = null;
				return true;
			}

			if ( (SemanticVersion) sdkVersion == null )
			{
				this.buildClient.Logger.LogError( "Unable to determine .NET Core SDK version." );
				compilerAssetsJsonFilePath = null;
				return false;
			}

			// A set, so a package listed by several sources becomes a single PackageReference in
			// the generated project.
			var allDependencyPackages = new HashSet<NameVersionPair>();
			var dependencySourceCacheIds = new List<string>();
			var dependencySourceInputFiles = new List<string>();

			foreach ( var dependencySource in this.dependencySources )
			{
				var dependencies = dependencySource.GetDependencyPackages( compilerToolsDirectory );
				if ( dependencies != null )
				{
					// A source whose sequence is empty adds no cache id and no input files, so it
					// changes neither the context name nor the up-to-date check.
					bool hasDependencies = false;
					foreach ( var dependency in dependencies )
					{
						hasDependencies = true;
						allDependencyPackages.Add( dependency );
					}

					if ( hasDependencies )
					{
						dependencySourceCacheIds.Add( dependencySource.GetCacheId() );
						foreach ( var inputFile in dependencySource.GetInputFiles( compilerToolsDirectory ) )
						{
							dependencySourceInputFiles.Add( inputFile );
						}
					}
				}
			}

			// Include NuGet config file content hash in cache key so configs changes trigger re-restore
			string configHash = "";
			if ( this.buildClient.DependencyRestoreNuGetConfigEnabled && !string.IsNullOrEmpty( this.buildClient.ProjectDirectory ) )
			{
				var discoveredConfigs = NuGetConfigHelper.GetAllConfigFilesForHash( this.buildClient.ProjectDirectory! );
				if ( discoveredConfigs.Count > 0 )
				{
					configHash = NuGetConfigHelper.ComputeConfigHash( discoveredConfigs );
					this.buildClient.Logger.LogVerbose( $"Found {discoveredConfigs.Count} NuGet config file(s) for cache key. Config hash: {configHash}" );
					// Config files also join the input files, so editing one makes the touch file
					// older than it and forces a restore on the next check.
					dependencySourceInputFiles.AddRange( discoveredConfigs );
				}
			}

			// Every part of the key flows into the touch and project file names, so a change to
			// framework, SDK, runtime identifier, source ids or config hash gets its own restore
			// instead of reusing an old one.
			string dependencyRestoreContextName = restoreFramework.GetShortFolderName() + "-sdk" + sdkVersion.ToNormalizedString() + "-" + nativeRuntimeIdentifier + "-" +
				(dependencySourceCacheIds.Count > 0
					? ("-" + string.Join( "-", dependencySourceCacheIds ))
					: "") +
				(configHash.Length > 0 ? "-cfg" + configHash : "");

			var dependencyRestoreStatusPath = Path.Combine( this.buildClient.CacheDirectory, "DependencyRestore" );
			var dependencyRestoreTouchFilePath = Path.Combine( dependencyRestoreStatusPath, dependencyRestoreContextName + ".touch" );
			// With a config hash each context gets its own directory, because
			// WriteMergedNuGetConfig writes nuget.config into this directory and differing configs
			// would overwrite each other; without one, all contexts of an SDK version share one
			// folder.
			var dependencyRestoreProjectPath = configHash.Length > 0
				? Path.Combine( this.buildClient.CacheDirectory, "DependencyRestore", sdkVersion.ToNormalizedString(), dependencyRestoreContextName )
				: Path.Combine( this.buildClient.CacheDirectory, "DependencyRestore", sdkVersion.ToNormalizedString() );
			var dependencyRestoreGlobalJsonPath = Path.Combine( dependencyRestoreProjectPath, "global.json" );
			var dependencyRestoreProjectFilePath = Path.Combine( dependencyRestoreProjectPath, dependencyRestoreContextName + ".deps.proj" );

			this.buildClient.Logger.LogVerbose( $"Compiler dependencies restore touch file: {dependencyRestoreTouchFilePath} (exists: {File.Exists( dependencyRestoreTouchFilePath )})" );
			this.buildClient.Logger.LogVerbose( $"Compiler dependencies restore project file: {dependencyRestoreProjectFilePath} (exists: {File.Exists( dependencyRestoreProjectFilePath )})" );
			this.buildClient.Logger.LogVerbose( $"Compiler dependencies directory: {this.buildClient.DependencyDirectory}" );
			// Must match the RestoreOutputPath that CreateDependencyRestoreProject writes, since
			// both come from GetRestoreOutputPath; otherwise the check and the returned path would
			// look in the wrong folder.
			var restoredProjectAssets = Path.Combine( GetRestoreOutputPath( dependencyRestoreProjectFilePath ), "project.assets.json" );

			// Up to date means the touch file and project.assets.json both exist and the touch
			// file is strictly newer than every input file. Equal timestamps count as stale, and
			// with no input files All is true, so existence alone decides.
			bool CheckUpToDate()
			{
				if ( File.Exists( dependencyRestoreTouchFilePath ) && File.Exists( restoredProjectAssets ) )
				{
					var dependencyRestoreTouchFileLastWriteTime = File.GetLastWriteTime( dependencyRestoreTouchFilePath );
					if ( dependencySourceInputFiles.All( z => (dependencyRestoreTouchFileLastWriteTime > File.GetLastWriteTime( z )) ) )
					{
						return true;
					}
				}

				return false;
			}

			if ( CheckUpToDate() )
			{
				this.buildClient.Logger.LogVerbose( "Build-time dependency restore is up-to-date." );
				compilerAssetsJsonFilePath = restoredProjectAssets;
				return true;
			}

			// The using declaration keeps the lock until the method returns, so restores into the
			// shared dependency directory run one at a time.
			using var _ = LoggingSystemLock.Acquire( this.buildClient.Logger, this.buildClient.DependencyDirectory, TimeSpan.FromMilliseconds( this.buildClient.MutexTimeout ), cancellationToken );

			// Another build holding the lock may have finished this same restore while this one
			// waited; checking again avoids repeating it.
			if ( CheckUpToDate() )
			{
				this.buildClient.Logger.LogVerbose( "Build-time dependency restore is up-to-date." );
				compilerAssetsJsonFilePath = restoredProjectAssets;
				return true;
			}

			this.PrintDependencyList( allDependencyPackages );
			this.buildClient.Logger.LogMessage( "Preparing to restore compiler dependencies..." );
			Directory.CreateDirectory( this.buildClient.DependencyDirectory );
			Directory.CreateDirectory( dependencyRestoreStatusPath );
			Directory.CreateDirectory( dependencyRestoreProjectPath );
			// global.json pins the SDK version so the CLI run in this directory uses the same SDK
			// the build resolved; an existing file is left as is.
			if ( !File.Exists( dependencyRestoreGlobalJsonPath ) )
			{
				File.WriteAllText( dependencyRestoreGlobalJsonPath, "{ \"sdk\": { \"version\": \"" + sdkVersion.ToNormalizedString() + "\" } }" );
			}

			this.WriteMergedNuGetConfig( dependencyRestoreProjectPath );

			CreateDependencyRestoreProject( restoreFramework, allDependencyPackages, dependencyRestoreProjectFilePath );
			this.buildClient.Logger.LogMessage( "Restoring compiler dependencies (this is a one-time operation, it may take a while)..." );
			if ( this.RestoreDependencyProject( dependencyRestoreProjectPath, dependencyRestoreProjectFilePath, cancellationToken ) )
			{
				// The touch file is written only after success, and its timestamp is what
				// CheckUpToDate compares; after a failure none is written, so the next build tries
				// again.
				File.WriteAllText( dependencyRestoreTouchFilePath, "" );
				this.buildClient.Logger.LogMessage( "Compiler dependencies restored successfully." );

				compilerAssetsJsonFilePath = restoredProjectAssets;

				return true;
			}
			else
			{
				this.buildClient.Logger.LogError( "Restore of compiler dependencies failed. To disable compiler dependencies restore use PostSharpDependencyRestoreDisabled=True MSBuild property." );

				compilerAssetsJsonFilePath = null;

				return false;
			}
		}

		/// <summary>
		/// Runs "&lt;cli&gt; restore &lt;project&gt;" with the project directory as working
		/// directory, so its global.json and nuget.config apply. NUGET_PACKAGES points package
		/// extraction at DependencyDirectory, and the call returns InvokeTool's result.
		/// </summary>
		bool RestoreDependencyProject( string dependencyRestoreProjectDirectory, string dependencyRestoreProjectFilePath, CancellationToken cancellationToken )
		{
			var commandLine = new CommandLineBuilder();

			commandLine.Append( "restore" );
			commandLine.Append( dependencyRestoreProjectFilePath );

			var arguments = commandLine.ToString( " ", true );

			return ToolInvocationHelper.InvokeTool( this.buildClient.Logger, this.netCoreCliCommand, arguments, dependencyRestoreProjectDirectory, cancellationToken,
				new[] { ("NUGET_PACKAGES", this.buildClient.DependencyDirectory), ("DOTNET_SKIP_FIRST_TIME_EXPERIENCE", "True"), ("DOTNET_CLI_TELEMETRY_OPTOUT", "True"), ("DOTNET_HOST_PATH", (string?) null), ("MSBuildSDKsPath", (string?) null), ("MSBuildExtensionsPath", (string?) null) } );
		}

		/// <summary>
		/// Returns without writing when config use is off, the project directory is empty, no
		/// non-shared config files are found, or MergeConfigFiles yields null; any nuget.config
		/// already in the directory then stays.
		/// </summary>
		void WriteMergedNuGetConfig( string restoreProjectDirectory )
		{
			if ( !this.buildClient.DependencyRestoreNuGetConfigEnabled || string.IsNullOrEmpty( this.buildClient.ProjectDirectory ) )
			{
				return;
			}

			var nonSharedConfigFiles = NuGetConfigHelper.GetNonSharedConfigFiles( this.buildClient.ProjectDirectory!, restoreProjectDirectory );

			if ( nonSharedConfigFiles.Count == 0 )
			{
				this.buildClient.Logger.LogVerbose( "No non-shared NuGet config files to merge." );
				return;
			}

			var mergedConfig = NuGetConfigHelper.MergeConfigFiles( nonSharedConfigFiles );

			if ( mergedConfig != null )
			{
				var mergedConfigPath = Path.Combine( restoreProjectDirectory, "nuget.config" );
				mergedConfig.Save( mergedConfigPath );
				this.buildClient.Logger.LogVerbose( $"Merged NuGet config ({nonSharedConfigFiles.Count} file(s)) written to: {mergedConfigPath}" );
			}
		}

		/// <summary>
		/// Drops only the last extension, so "C:\c\x.deps.proj" gives "C:\c\x.deps", an output
		/// folder beside the project file that is unique to its context name.
		/// </summary>
		static string GetRestoreOutputPath( string dependencyRestoreProjectFilePath )
		{
			return Path.Combine( Path.GetDirectoryName( dependencyRestoreProjectFilePath ), Path.GetFileNameWithoutExtension( dependencyRestoreProjectFilePath ) ?? "" );
		}

		/// <summary>
		/// Writes a project targeting restoreFramework with one PackageReference per package and
		/// normalized versions. RestoreOutputPath sends project.assets.json to the folder Restore
		/// reads from. NoWarn appends NU1510 to any inherited list rather than replacing it.
		/// </summary>
		static void CreateDependencyRestoreProject( NuGetFramework restoreFramework, HashSet<NameVersionPair> allDependencyPackages, string dependencyRestoreProjectFilePath )
		{
			var restoreOutputPath = GetRestoreOutputPath( dependencyRestoreProjectFilePath );

			XDocument doc = new XDocument(
											new XElement( "Project",
												new XAttribute( "Sdk", "Microsoft.NET.Sdk" ),
	new XElement( "PropertyGroup",
		new XElement( "TargetFramework", restoreFramework.GetShortFolderName() ),
		new XElement( "RestoreOutputPath", restoreOutputPath ),
		new XElement( "NoWarn", "$(NoWarn);NU1510" )
	),
												new XElement( "ItemGroup",

													allDependencyPackages.Select( x =>
														new XElement( "PackageReference",
															new XAttribute( "Include", x.Name ),
															new XAttribute( "Version", x.Version. ToNormalizedString() )
														)
													)

												)
											)
										);

			doc.Save( dependencyRestoreProjectFilePath );
		}

		/// <summary>
		/// sdkVersion is not used; the restore framework is always the native framework as given.
		/// </summary>
		private NuGetFramework DetermineRestoreFramework( NuGetVersion sdkVersion, NuGetFramework nativeFramework )
		{
			return nativeFramework;
		}

		/// <summary>
		/// Output is verbose only and is written just before a real restore, after the second
		/// up-to-date check.
		/// </summary>
		void PrintDependencyList( IEnumerable<NameVersionPair> allDependencies )
		{
			this.buildClient.Logger.LogVerbose( $@"PostSharp requires following packages to be present in global package cache or PostSharp build-time dependency directory (""{this.buildClient.DependencyDirectory}""):" );

			foreach ( var dependency in allDependencies )
			{
				this.buildClient.Logger.LogVerbose( $@"    Package Id ""{dependency.Name}"", Version ""{dependency.Version}""" );
			}
		}

		/// <summary>
		/// For each distinct framework taken from reference paths that is restorable and differs
		/// from currentProjectFramework, restores an empty project targeting it. It returns quietly
		/// when disabled, without an SDK version or with nothing found, and a failed restore only
		/// logs a warning.
		/// </summary>
		public void RestoreReferencePacks( NuGetVersion sdkVersion, NuGetFramework currentProjectFramework, Item[] projectReferences, Item[] otherReferences, CancellationToken cancellationToken )
		{
			if ( this.buildClient.DependencyRestoreDisabled )
			{
				this.buildClient.Logger.LogVerbose( "Reference pack restore is disabled." );
				return;
			}

			if ( (SemanticVersion) sdkVersion == null )
			{
				this.buildClient.Logger.LogVerbose( "Unable to restore reference packs: SDK version is not available." );
				return;
			}

			// Set equality on NuGetFramework means many references with the same target framework
			// cause one restore.
			var referencedFrameworks = new HashSet<NuGetFramework>();

			// From project-to-project references
			if ( projectReferences != null )
			{
				foreach ( var refItem in projectReferences )
				{
					// Items whose path yields no parsable framework are skipped without any
					// message.
					if ( TryExtractFrameworkFromPath( refItem.Value, out var refFramework ) && IsRestorableFramework( refFramework ) && !refFramework.Equals( currentProjectFramework ) )
					{
						referencedFrameworks.Add( refFramework );
					}
				}
			}

			// From other references
			if ( otherReferences != null )
			{
				foreach ( var refItem in otherReferences )
				{
					if ( TryExtractFrameworkFromPath( refItem.Value, out var refFramework ) && IsRestorableFramework( refFramework ) && !refFramework.Equals( currentProjectFramework ) )
					{
						referencedFrameworks.Add( refFramework );
					}
				}
			}

			if ( referencedFrameworks.Count == 0 )
			{
				this.buildClient.Logger.LogVerbose( "No reference packs for other target frameworks found." );
				return;
			}

			// Include NuGet config file content hash in cache key so configs changes trigger re-restore
			string configHash = "";
			if ( this.buildClient.DependencyRestoreNuGetConfigEnabled && !string.IsNullOrEmpty( this.buildClient.ProjectDirectory ) )
			{
				var discoveredConfigs = NuGetConfigHelper.GetAllConfigFilesForHash( this.buildClient.ProjectDirectory! );
				if ( discoveredConfigs.Count > 0 )
				{
					configHash = NuGetConfigHelper.ComputeConfigHash( discoveredConfigs );
				}
			}

			// These touch files share the folder with Restore's; the "refpack-" prefix keeps their
			// names apart.
			var refPackTouchDir = Path.Combine( this.buildClient.CacheDirectory, "DependencyRestore" );

			foreach ( var framework in referencedFrameworks )
			{
				var frameworkShortName = framework.GetShortFolderName();
				// Example: netstandard2.0 with SDK 8.0.100 and no config hash gives
				// "refpack-netstandard2.0-sdk8.0.100".
				var contextName = "refpack-" + frameworkShortName + "-sdk" + sdkVersion.ToNormalizedString() + (configHash.Length > 0 ? "-cfg" + configHash : "");
				var touchFilePath = Path.Combine( refPackTouchDir, contextName + ".touch" );
				var projectDir = configHash.Length > 0
					? Path.Combine( this.buildClient.CacheDirectory, "DependencyRestore", sdkVersion.ToNormalizedString(), contextName )
					: Path.Combine( this.buildClient.CacheDirectory, "DependencyRestore", sdkVersion.ToNormalizedString() );
				var globalJsonPath = Path.Combine( projectDir, "global.json" );

				// Fast path: already restored
				if ( File.Exists( touchFilePath ) )
				{
					// Unlike Restore, only the touch file's existence counts and no timestamps are
					// compared, so it stays valid until deleted or the key changes.
					this.buildClient.Logger.LogVerbose( "Reference pack restore for " + frameworkShortName + " is up-to-date." );
					continue;
				}

				// Acquire file lock
				using var _ = LoggingSystemLock.Acquire(
					this.buildClient.Logger,
					this.buildClient.DependencyDirectory,
					TimeSpan.FromMilliseconds( this.buildClient.MutexTimeout ),
					cancellationToken );

				// Re-check after lock
				if ( File.Exists( touchFilePath ) )
				{
					this.buildClient.Logger.LogVerbose( "Reference pack restore for " + frameworkShortName + " is up-to-date." );
					continue;
				}

				// The lock taken above belongs to this loop iteration and is released at its end,
				// including after continue, so it is held per framework rather than across the
				// loop.
				this.buildClient.Logger.LogMessage( "Restoring reference pack for " + frameworkShortName + "..." );

				// Create directories
				Directory.CreateDirectory( this.buildClient.DependencyDirectory );
				Directory.CreateDirectory( refPackTouchDir );
				Directory.CreateDirectory( projectDir );

				// Write global.json
				if ( !File.Exists( globalJsonPath ) )
				{
					File.WriteAllText( globalJsonPath, "{ \"sdk\": { \"version\": \"" + sdkVersion.ToNormalizedString() + "\" } }" );
				}

				// Write merged NuGet config
				this.WriteMergedNuGetConfig( projectDir );

				// Write project file
				var projectFilePath = Path.Combine( projectDir, contextName + ".proj" );
				// The file is named by contextName because projectDir can be shared by all
				// frameworks of one SDK version when there is no config hash.
				CreateReferencePackRestoreProject( framework, projectFilePath );

				// Invoke dotnet restore
				if ( this.RestoreDependencyProject( projectDir, projectFilePath, cancellationToken ) )
				{
					File.WriteAllText( touchFilePath, "" );
					this.buildClient.Logger.LogMessage( "Reference pack for " + frameworkShortName + " restored successfully." );
				}
				else
				{
					// No touch file is written, so this framework is tried again on the next call,
					// and the loop carries on with the remaining frameworks.
					this.buildClient.Logger.LogWarning(
						"Failed to restore reference pack for " + frameworkShortName + ". " +
						"Some reference assemblies may not be available." );
				}
			}
		}

		/// <summary>
		/// Returns false for null or empty input, for fewer than two segments, or when the chosen
		/// segment does not parse as a folder framework. Tries, in order, a runtime-specific lib
		/// layout, the parent folder, the grandparent folder, and the folder above a "ref"
		/// grandparent.
		/// </summary>
		static bool TryExtractFrameworkFromPath( string assemblyPath, out NuGetFramework targetFramework )
		{
			targetFramework = null;

			if ( string.IsNullOrEmpty( assemblyPath ) )
			{
				return false;
			}

			// Splitting on both separators handles Windows and Unix style paths alike.
			var segments = assemblyPath.Split( new[] { '/', '\\' } );

			// Need at least: {tfm}/assembly.dll (2 segments)
			if ( segments.Length < 2 )
			{
				// With fewer than two segments there is no parent folder at index Length - 2 for
				// the checks below.
				return false;
			}

			var libIndex = Array.FindLastIndex( segments, p => p.Equals( "lib", StringComparison.OrdinalIgnoreCase ) );

			// RID-specific lib path: .../runtimes/{rid}/lib/{tfm}/assembly.dll
			var runtimesIndex = libIndex >= 0
				? Array.FindLastIndex( segments, libIndex, p => p.Equals( "runtimes", StringComparison.OrdinalIgnoreCase ) )
				: -1;

			string tfmSegment;
			// Trace: "pkgs/foo/1.0/runtimes/win/lib/net6.0/foo.dll" has lib at index 5 and
			// runtimes at 3. Since 3 + 2 == 5, the segment after lib, "net6.0", is taken.
			if ( runtimesIndex >= 0 && runtimesIndex + 2 == libIndex && libIndex + 1 < segments.Length )
			{
				// runtimes/{rid}/lib/{tfm}/assembly.dll — TFM is right after "lib"
				tfmSegment = segments[libIndex + 1];
			}
			else if ( !NuGetFramework.ParseFolder( segments[segments.Length - 2] ).IsUnsupported )
			{
				// ...lib/{tfm}/assembly.dll — second-to-last segment is a valid TFM
				tfmSegment = segments[segments.Length - 2];
			}
			else if ( segments.Length >= 3 && !NuGetFramework.ParseFolder( segments[segments.Length - 3] ).IsUnsupported )
			{
				// .../{tfm}/{subfolder}/assembly.dll
				tfmSegment = segments[segments.Length - 3];
			}
			else if ( segments.Length >= 4 && segments[segments.Length - 3].Equals( "ref", StringComparison.OrdinalIgnoreCase ) )
			{
				// Matches .../{tfm}/ref/{folder}/assembly.dll, taking the folder above "ref".
				tfmSegment = segments[segments.Length - 4];
			}
			else
			{
				// This segment already failed to parse in the second branch, so reaching here
				// always ends in false.
				tfmSegment = segments[segments.Length - 2];
			}

			// The runtime-specific and "ref" branches pick their segment without parsing it, so an
			// unparsable one is caught here.
			var parsed = NuGetFramework.ParseFolder( tfmSegment );
			if ( parsed.IsUnsupported )
			{
				return false;
			}

			targetFramework = parsed;
			return true;
		}

		/// <summary>
		/// Lower bounds used by IsRestorableFramework, one per framework identifier it accepts.
		/// </summary>
		static readonly Version MinNetStandardVersion = new Version( 2, 0 );
		static readonly Version MinNetCoreAppVersion = new Version( 2, 0 );
		static readonly Version MinNetVersion = new Version( 5, 0 );

		/// <summary>
		/// Accepts .NETStandard 2.0 or later with no platform, and .NETCoreApp 2.0 or later with no
		/// platform or Windows. It also accepts .NETFramework with a version of at least 5.0 and no
		/// platform or Windows. Identifiers and platform compare case-insensitively, so
		/// netstandard1.6 and net8.0-android are both rejected.
		/// </summary>
		static bool IsRestorableFramework( NuGetFramework framework )
		{
			return (framework.Framework.Equals( ".NETStandard", StringComparison.OrdinalIgnoreCase ) && framework.Version >= MinNetStandardVersion && string.IsNullOrEmpty( framework.Platform )) ||
				   (framework.Framework.Equals( ".NETCoreApp", StringComparison.OrdinalIgnoreCase ) && framework.Version >= MinNetCoreAppVersion && (string.IsNullOrEmpty( framework.Platform ) || string.Equals( framework.Platform, "Windows", StringComparison.OrdinalIgnoreCase ))) ||
				   (framework.Framework.Equals( ".NETFramework", StringComparison.OrdinalIgnoreCase ) && framework.Version >= MinNetVersion && (string.IsNullOrEmpty( framework.Platform ) || string.Equals( framework.Platform, "Windows", StringComparison.OrdinalIgnoreCase )));
		}

		/// <summary>
		/// The project has no package references, so restoring it only brings in what the target
		/// framework itself requires; EnableWindowsTargeting lets Windows-platform frameworks
		/// restore on hosts that are not Windows.
		/// </summary>
		static void CreateReferencePackRestoreProject( NuGetFramework framework, string projectFilePath )
		{
			var doc = new XDocument(
				new XElement( "Project",
					new XAttribute( "Sdk", "Microsoft.NET.Sdk" ),
					new XElement( "PropertyGroup",
						new XElement( "TargetFramework", framework.GetShortFolderName() ),
						new XElement( "EnableWindowsTargeting", "true" )
					)
				)
			);
			doc.Save( projectFilePath );
		}
	}
}
