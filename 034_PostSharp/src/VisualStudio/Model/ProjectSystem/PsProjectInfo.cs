/*
 * Builds a per-project model from a Visual Studio hierarchy. CreateAsync converts the hierarchy to
 * a DTE project. For non-shared projects it reads TargetFrameworks, Configuration, Platform and a
 * UWP flag through the legacy MSBuild accessor, then hands everything to the private constructor.
 * The constructor stamps the file time, seeds ImportingProjects and decides IsSupported from the
 * project-kind GUID. The active shared project and the active multi-targeting target are looked up
 * on demand by id. The read/write helpers forward to the MSBuild accessor, which throws for shared
 * projects because their accessor stays null.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Services.TargetFramework;
using PostSharp.VisualStudio.Services.TargetFramework.TargetFrameworks;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Immutable;
using System.IO;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Model.ProjectSystem
{
    /// <summary>
    /// Represents a single project instance that stores information such as  platform, configuration, etc.
    /// </summary>
    [ReaderWriterSynchronized, NotifyPropertyChanged( PreventFalsePositives = true )]
    public sealed class PsProjectInfo
    {
        /// <summary>
        /// Shared projects skip the MSBuild read entirely, so their msBuild, targetFrameworks and
        /// buildProperties stay null and isCps, isUwp and isMt stay false.
        /// </summary>
        internal static async ValueTask<PsProjectInfo> CreateAsync( [Required] IVsHierarchy project, [Required] PsSolutionInfo solution )
        {
            var dteProject = project.ToDteProject();

            var id = new PsProjectId( dteProject );
            var name = dteProject.Name;
            var filePath = dteProject.FileName;

            // Is it a shared project?
            var isShared = DteHelpers.IsSharedProject( dteProject );

            // Is it a CPS project (vcxproj, csproj, etc.)?
            var isCps = false;

            IProjectAccessor msBuild = null;

            bool isUwp = false;
            ImmutableList<string> targetFrameworks = null;
            bool isMt = false;
            ImmutableDictionary<string, string> buildProperties = null;

            if ( !isShared )
            {
                isCps = DteHelpers.IsCps( dteProject );
                // Only non-shared projects get an accessor; the four values below are fetched in a
                // single ExecuteReadAsync callback on the evaluated project.
                msBuild = LegacyProjectAccessor.Instance;

                (var frameworksString, var configuration, var platform, var uwp) =
                    await msBuild.ExecuteReadAsync( dteProject, null, p =>
                        (p.GetPropertyValue( "TargetFrameworks" ), p.GetPropertyValue( "Configuration" ), p.GetPropertyValue( "Platform" ),
                            DteHelpers.IsUwp( p )) );

                isUwp = uwp;

                // Only the plural TargetFrameworks property marks multi-targeting. A value such as
                // "net472;netstandard2.0" is handed to SplitTargetFrameworksProperty to build the
                // list. A project with an empty or whitespace value leaves isMt false and
                // TargetFrameworks null.
                if (!string.IsNullOrWhiteSpace(frameworksString))
                {
                    isMt = true;
                    targetFrameworks = FrameworkVersionUtils.SplitTargetFrameworksProperty( frameworksString ).ToImmutableList();
                }

                // BuildProperties holds exactly two keys, Configuration and Platform. The keys
                // differ, so the chained Add calls cannot hit a duplicate-key exception.
                buildProperties = ImmutableDictionary<string, string>.Empty.Add( "Configuration", configuration ).Add( "Platform", platform );
            }

            return new PsProjectInfo( dteProject, id, name, filePath, project, solution, isShared, isCps, msBuild, isUwp, isMt, targetFrameworks, buildProperties );

        }

        // Make sure that all config files we support are here to not break project selection.
        private static readonly ImmutableHashSet<string> supportedProjects = ImmutableHashSet.Create(
            "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}", // C#
            "{9A19103F-16F7-4668-BE54-9A1E7A4F7556}", // C# CPS
            "{D954291E-2A0B-460D-934E-DC6B0785DB48}", // F#
            "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}", // VB.NET
            "{778DAE3C-4631-46EA-AA77-85C1314464D9}"  // VB.NET CPS
        );

        /// <summary>
        /// A null kind counts as unsupported. Otherwise the GUID string must match a set entry
        /// exactly, because the set uses the default case-sensitive string comparer.
        /// </summary>
        internal static bool IsSupportedProjectKind( Project project )
        {
            var projectKind = project.GetKindSafe();

            if ( projectKind == null )
            {
                return false;
            }

            return supportedProjects.Contains( projectKind );
        }

        [Reference]
        private IProjectAccessor msBuild;

        [Reference]
        public Project DteProject { get; }

        [Reference]
        public IVsHierarchy VsHierarchy { get; }

        /// <summary>
        /// Gets the name of the project.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the path of project file.
        /// </summary>
        public string FilePath { get; }

        public DateTime FileTime { get; }

        public bool IsCps { get; }

        [Reference]
        public PsSolutionInfo Solution { get; }

        public bool IsSupported { get; }

        public bool IsShared { get; }

        public bool IsUwp { get; }

        public bool IsMultiTargeting { get; }

        internal IProjectAccessor MSBuild
        {
            // Reached only when msBuild is null, as for shared projects, so every MSBuild-based
            // helper below throws for them.
            get => this.msBuild
                   ?? throw new InvalidOperationException( "The MSBuild accessor is not available for shared projects." );
        }

        public PsProjectId Id { get; }

        [Reference]
        public ProjectTargetInfoCollection Targets { get; } = new ProjectTargetInfoCollection();

        [Reference]
        internal ImmutableDictionary<string, string> BuildProperties { get; }

        [Reference]
        internal ProjectWatcher Watcher { get; set; }

        /// <summary>
        /// This constructor builds the id from file, configuration and platform names. It leaves
        /// DteProject, VsHierarchy and msBuild unset, so MSBuild access on such an instance throws.
        /// </summary>
        private PsProjectInfo(
            string name,
            string fileName = null,
            string configurationName = null,
            string platformName = null,
            PsSolutionInfo solution = null,
            bool isSharedProject = false,
            bool isCps = false,
            bool isUwp = false,
            bool isSupported = false )
        {
            ThreadHelper.CheckAccess();

            this.Id = new PsProjectId( fileName, configurationName, platformName );
            this.Name = name;
            this.FilePath = fileName;
            this.Solution = solution;
            this.IsShared = isSharedProject;
            this.IsCps = isCps;
            this.IsUwp = isUwp;
            this.IsSupported = isSupported;
        }

        /// <summary>
        /// Logs the rejected kind, writing "null" when the kind cannot be read, so unsupported
        /// projects can be traced.
        /// </summary>
        private bool IsSupportedImpl()
        {
            if ( !IsSupportedProjectKind( this.DteProject ) )
            {
                TraceUtility.TraceInformation( "Unsupported project kind: {0}", this.DteProject.GetKindSafe() ?? "null" );
                return false;
            }

            return true;
        }

        private PsProjectInfo(
            Project dteProject,
            PsProjectId id,
            string name,
            string filePath,
            IVsHierarchy vsHierarchy,
            PsSolutionInfo solution,
            bool isShared,
            bool isCps,
            IProjectAccessor msBuild,
            bool isUwp,
            bool isMultiTargeting,
            ImmutableList<string> targetFrameworks,
            ImmutableDictionary<string, string> buildProperties )
        {
            this.DteProject = dteProject;
            this.Id = id;
            this.Name = name;
            this.FilePath = filePath;
            this.VsHierarchy = vsHierarchy;
            this.Solution = solution;
            this.IsShared = isShared;
            this.IsCps = isCps;
            this.msBuild = msBuild;
            this.IsUwp = isUwp;
            this.IsMultiTargeting = isMultiTargeting;
            this.TargetFrameworks = targetFrameworks;
            this.BuildProperties = buildProperties;
            // The last-write time is read once at construction and is not refreshed by anything in
            // this class.
            this.FileTime = File.GetLastWriteTime( this.FilePath );
            // A non-shared project starts as its own importer. A shared project starts empty, and
            // its importing projects are assigned later through the internal setter.
            this.ImportingProjects = this.IsShared ? ImmutableArray<PsProjectInfo>.Empty : ImmutableArray.Create( this );
            // This runs last because IsSupportedImpl reads DteProject, which must already be
            // assigned.
            this.IsSupported = this.IsSupportedImpl();
        }

        [Reference]
        public ImmutableList<string> TargetFrameworks { get; }

        /// <summary>
        /// The target comes from the active shared project's Targets, not this project's. The
        /// result is null when either the shared project id or that project's target id is null.
        /// </summary>
        public PsProjectTargetInfo ActiveProjectTarget => this.ActiveSharedProject?.ActiveMultiTartingTarget;

        /// <summary>
        /// Gets the top-level projects that reference the current projects.
        /// </summary>
        [Reference]
        public ImmutableArray<PsProjectInfo> ImportingProjects { get; internal set; }

        public PsProjectId ActiveSharedProjectId { get; internal set; }

        /// <summary>
        /// Resolves the id through the solution's project indexer on each access, so Solution must
        /// be set whenever ActiveSharedProjectId is non-null.
        /// </summary>
        [SafeForDependencyAnalysis]
        public PsProjectInfo ActiveSharedProject => this.ActiveSharedProjectId.IsNull
            ? null
            : this.Solution.Projects[this.ActiveSharedProjectId];

        public PsProjectTargetId ActiveMultiTargetingTargetId { get; internal set; }

        /// <summary>
        /// Resolves through this project's own Targets collection each time. The result is null
        /// whenever the target id is null.
        /// </summary>
        [SafeForDependencyAnalysis]
        public PsProjectTargetInfo ActiveMultiTartingTarget => this.ActiveMultiTargetingTargetId.IsNull
            ? null
            : this.Targets[this.ActiveMultiTargetingTargetId];


        /// <summary>
        /// Passes null as the accessor's second argument for each of these three helpers.
        /// </summary>
        public ValueTask<T> ExecuteReadAsync<T>( Func<Microsoft.Build.Evaluation.Project, T> readFunction ) => this.MSBuild.ExecuteReadAsync( this.DteProject, null, readFunction );
            

        public ValueTask ExecuteWriteAsync( Action<Microsoft.Build.Evaluation.Project> writeAction ) => this.MSBuild.ExecuteWriteAsync( this.DteProject, null, writeAction );
            

        public ValueTask<string> GetEvaluatedPropertyValueAsync( string propertyName ) => this.MSBuild.GetEvaluatedPropertyValueAsync(this.DteProject, null, propertyName);

        public override string ToString()
        {
            // The output is the id wrapped in braces, for example "{PsProjectInfo Id=<id text>}",
            // where the doubled braces in the format string produce the literal ones.
            return $"{{PsProjectInfo Id={this.Id}}}";
        }
    }
}
