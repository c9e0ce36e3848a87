/*
 * Builds, for each project target, a map from assembly name to the project file that produces it,
 * covering the project itself and the projects it references directly, and stores that map on the
 * target. One ReferencesCache instance serves a whole refresh, and its memory dictionary reuses
 * results keyed by project path plus framework, configuration and platform. The MSBuild project is
 * read inside the target's ExecuteReadAsync callback. Referenced projects are taken from the
 * global MSBuild project collection, or loaded from disk when not yet there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.Shell;
using NuGet.Frameworks;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.TargetFramework.TargetFrameworks;
using MainThreadPerformanceMonitorAspect = PostSharp.Settings.Profiling.MainThreadPerformanceMonitorAspect;

namespace PostSharp.VisualStudio.Services.ResolvedAssemblyReferences
{
    /// <summary>
    /// An instance holds only the memo of reference maps computed during one call of
    /// RefreshAllAssemblyReferencesImplAsync.
    /// </summary>
    internal sealed class ReferencesCache
    {
        // ReSharper disable once SuggestBaseTypeForParameter
        internal static async Task RefreshAllAssemblyReferencesAsync( IEnumerable<PsProjectTargetInfo> projectTargets )
        {
            await RefreshAllAssemblyReferencesImplAsync( projectTargets );

            // Resumes on the Visual Studio main thread, so the caller's code after the await runs
            // there whatever thread the refresh finished on.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
        }

        // ReSharper disable once SuggestBaseTypeForParameter
        [MainThreadPerformanceMonitorAspect]
        internal static async Task RefreshAllAssemblyReferencesImplAsync( IEnumerable<PsProjectTargetInfo> projectTargets )
        {
            // A fresh cache per refresh means a project reached from several targets with equal
            // configuration is evaluated once, and nothing carries over between refreshes.
            var cache = new ReferencesCache();

            // Configuration is different for different ProjectTargetInfos

            foreach ( var projectTarget in projectTargets )
            {
                // Skipped targets keep whatever ResolvedAssemblyReferences they already had, since
                // no assignment is made for them.
                if ( projectTarget.Watcher.IsWeavingSymbolFileUnavailable() )
                {
                    continue;
                }

                // Targets are awaited one after another, so only one computation uses the shared
                // memory dictionary at a time.
                var result = await cache.ProcessProjectAsync( projectTarget );
                projectTarget.ResolvedAssemblyReferences = result;
            }
        }

        private ValueTask<Dictionary<string, ResolvedAssemblyReference>> ProcessProjectAsync( PsProjectTargetInfo project )
        {
            // The configuration comes from the target info rather than the MSBuild project, so one
            // project file evaluated for two frameworks yields two distinct cache keys.
            var mainConfig = GetConfiguration( project );

            return project.ExecuteReadAsync( ( msBuildProject ) => this.CalculateReferences( new ProjectConfiguration( msBuildProject, mainConfig ) ) );
        }

        /// <summary>
        /// Cache key for memory. Equality uses the project's full path, so two Project objects
        /// loaded for the same file count as the same key.
        /// </summary>
        private class ProjectConfiguration
        {
            public Project Project { get; }
            public Configuration Configuration { get; }

            public ProjectConfiguration( Project project, Configuration configuration )
            {
                this.Project = project;
                this.Configuration = configuration;
            }

            public override string ToString()
            {
                return $"{this.Configuration.ToString()}::{this.Project.FullPath.ToString()}";
            }

            protected bool Equals( ProjectConfiguration other )
            {
                return Equals( this.Project.FullPath, other.Project.FullPath ) && Equals( this.Configuration, other.Configuration );
            }

            public override bool Equals( object obj )
            {
                if ( obj is null ) return false;
                if ( ReferenceEquals( this, obj ) ) return true;
                if ( obj.GetType() != this.GetType() ) return false;
                return this.Equals( (ProjectConfiguration) obj );
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Multiplication binds tighter than XOR, so this is (pathHash * 397) ^
                    // configHash; unchecked lets the product wrap instead of throwing.
                    return (this.Project != null ? this.Project.FullPath.GetHashCode() : 0) * 397 ^ (this.Configuration != null ? this.Configuration.GetHashCode() : 0);
                }
            }
        }

        /// <summary>
        /// Framework, configuration name and platform name that select which build of a project is
        /// meant. Names compare ignoring case, so "Debug"/"debug" are equal.
        /// </summary>
        private class Configuration
        {
            public NuGetFramework Framework { get; }
            public string ConfigurationName { get; }
            public string PlatformName { get; }

            public Configuration( NuGetFramework framework, string configurationName, string platformName )
            {
                this.Framework = framework;
                this.ConfigurationName = configurationName;
                this.PlatformName = platformName;
            }

            public override string ToString()
            {
                // A null Framework renders as an empty first segment, e.g. ";Debug;AnyCPU".
                return this.Framework?.ToString() + ";" + this.ConfigurationName + ";" + this.PlatformName;
            }

            protected bool Equals( Configuration other )
            {
                return Equals( this.Framework, other.Framework ) && string.Equals( this.ConfigurationName, other.ConfigurationName, StringComparison.OrdinalIgnoreCase ) && string.Equals( this.PlatformName, other.PlatformName, StringComparison.OrdinalIgnoreCase );
            }

            public override bool Equals( object obj )
            {
                if ( obj is null ) return false;
                if ( ReferenceEquals( this, obj ) ) return true;
                if ( obj.GetType() != this.GetType() ) return false;
                return this.Equals( (Configuration) obj );
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    var hashCode = (this.Framework != null ? this.Framework.GetHashCode() : 0);
                    // Hashing with the OrdinalIgnoreCase comparer keeps the hash consistent with
                    // the case-insensitive Equals above.
                    hashCode = (hashCode * 397) ^ (this.ConfigurationName != null ? StringComparer.OrdinalIgnoreCase.GetHashCode( this.ConfigurationName ) : 0);
                    hashCode = (hashCode * 397) ^ (this.PlatformName != null ? StringComparer.OrdinalIgnoreCase.GetHashCode( this.PlatformName ) : 0);
                    return hashCode;
                }
            }
        }

        /// <summary>
        /// Computed reference maps per project and configuration; callers receive these same
        /// dictionary instances.
        /// </summary>
        private readonly Dictionary<ProjectConfiguration, Dictionary<string, ResolvedAssemblyReference>> memory = new Dictionary<ProjectConfiguration, Dictionary<string, ResolvedAssemblyReference>>();

        /// <summary>
        /// With secondLevel set, the map holds only the project's own entry; otherwise the entries
        /// of each directly referenced project are merged in.
        /// </summary>
        private Dictionary<string, ResolvedAssemblyReference> CalculateReferences( ProjectConfiguration projectConfiguration, bool secondLevel = false )
        {
            var project = projectConfiguration.Project;
            var configuration = projectConfiguration.Configuration;

            if ( !this.memory.TryGetValue( projectConfiguration, out var result ) )
            {
                // Keys ignore case, so assembly names differing only in case share one entry.
                result = new Dictionary<string, ResolvedAssemblyReference>( StringComparer.OrdinalIgnoreCase );

                var directoryName = Path.GetDirectoryName( project.FullPath );

                // Falls back to the file name only when the property value is null.
                var assemblyName = project.GetPropertyValue( "AssemblyName" ) ?? Path.GetFileNameWithoutExtension( project.FullPath );

                var rawTargetFrameworks = project.GetPropertyValue( "TargetFrameworks" );
                // Picks from the project's TargetFrameworks list the entry NuGet considers nearest
                // to the target's framework; e.g. a list of net472 and netstandard2.0 against a
                // net48 target gives net472.
                var targetFramework = rawTargetFrameworks is null
                                          ? null
                                          : NuGetFrameworkUtility.GetNearest(
                                              rawTargetFrameworks.SplitTargetFrameworksProperty(),
                                              configuration.Framework, nameVersion => NuGetFramework.Parse( nameVersion ) );

                // Add is safe here because the dictionary was just created and is still empty.
                result.Add(
                    assemblyName,
                    new ResolvedAssemblyReference(
                        project.FullPath,
                        new PsProjectTargetId( new PsProjectId( project.FullPath, configuration.ConfigurationName, configuration.PlatformName ), targetFramework ) ) );

                // Only the top-level project expands its ProjectReference items, so references of
                // referenced projects are not followed.
                if ( !secondLevel )
                {
                    foreach ( var item in project.Items )
                    {
                        if ( item.ItemType == "ProjectReference" )
                        {
                            // EvaluatedInclude is relative to the project's folder; GetFullPath
                            // resolves ".." segments so the result can match loaded projects'
                            // FullPath.
                            var fullPath = Path.GetFullPath( Path.Combine( directoryName, item.EvaluatedInclude ) );

                            var referencedProject = FindProjectByName( fullPath );

                            if ( !( referencedProject is null ) )
                            {
                                // The referenced project is evaluated under the referencing
                                // project's configuration, not its own.
                                var referencedProjectConfiguration = new ProjectConfiguration( referencedProject, configuration );
                                var calculateImplicitReferences = this.CalculateReferences( referencedProjectConfiguration, true );

                                foreach ( string implicitReferenceKey in calculateImplicitReferences.Keys )
                                {
                                    // The indexer overwrites, so a referenced project with the
                                    // same assembly name replaces an earlier entry, even the
                                    // project's own.
                                    result[implicitReferenceKey] = calculateImplicitReferences[implicitReferenceKey];
                                }
                            }
                        }
                    }
                }

                // The recursive call has already stored the referenced project's one-entry map
                // under its own key before this line runs.
                this.memory.Add( projectConfiguration, result );
            }

            return result;
        }

        private static Project FindProjectByName( string referencePath )
        {
            // Paths compare ignoring case, matching how CalculateReferences built referencePath.
            foreach ( var project in ProjectCollection.GlobalProjectCollection.LoadedProjects )
            {
                if ( string.Equals( project.FullPath, referencePath, StringComparison.OrdinalIgnoreCase ) )
                {
                    return project;
                }
            }

            // Loading through the global collection adds the project to LoadedProjects, so later
            // lookups find it in the loop above.
            return LoadProject( referencePath );
        }

        private static Project LoadProject( string referencePath )
        {
            // A missing file and a failed load both end in a traced message and a null return,
            // which CalculateReferences skips.
            if ( !File.Exists( referencePath ) )
            {
                Settings.TraceUtility.TraceWarning( "Reference to a nonexistent project file: {0}.", referencePath );
            }
            else
            {
                try
                {
                    return ProjectCollection.GlobalProjectCollection.LoadProject( referencePath );
                }
                catch ( Exception e )
                {
                    Settings.TraceUtility.TraceError( "Cannot load project {0}: {1}", referencePath, e );
                }
            }

            return null;
        }

        private static Configuration GetConfiguration( PsProjectTargetInfo projectTarget )
        {
            // Converts a moniker such as ".NETFramework,Version=v4.7.2" into a NuGetFramework that
            // can be compared against the project's TargetFrameworks entries.
            var framework = NuGetFramework.ParseFrameworkName( projectTarget.TargetFrameworkMoniker, DefaultFrameworkNameProvider.Instance );
            var configuration = projectTarget.Project.Id.ConfigurationName;
            var platform = projectTarget.Project.Id.PlatformName;

            return new Configuration( framework, configuration, platform );
        }
    }
}
