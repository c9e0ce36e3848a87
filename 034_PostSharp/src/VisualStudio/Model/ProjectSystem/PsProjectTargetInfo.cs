/*
 * Describes one build target of a Visual Studio project: the whole project when it does not
 * multi-target, or one target framework alias of a multi-targeting project. CreateAsync derives
 * the display name and MSBuild global properties from the alias. It evaluates the project through
 * the owning project's MSBuild service to read the framework moniker and output path, then hands
 * everything to the full constructor, which decides support and starts a ProjectTargetWatcher. The
 * read, write and property-lookup helpers reuse the same build properties, so each evaluation sees
 * this target's TargetFramework. CreateAsync and the alias-based constructor throw for shared
 * projects.
 */
using PostSharp.Patterns.Audit;
using PostSharp.Patterns.Caching;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Utilities;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.Solution;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Services.TargetFramework;
using PostSharp.VisualStudio.Services.TargetFramework.TargetFrameworks;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio.LanguageServices;
using NuGet.Frameworks;
using PostSharp.VisualStudio.Model.Utils;
using PostSharp.Settings;
using PostSharp.Patterns;
using Project = EnvDTE.Project;

namespace PostSharp.VisualStudio.Model.ProjectSystem
{
    /// <summary>
    /// Property-change notification and reader-writer locking are supplied by PostSharp aspects;
    /// PreventFalsePositives makes notification fire only when a value really differs.
    /// </summary>
    [NotifyPropertyChanged(PreventFalsePositives = true)]
    [ReaderWriterSynchronized]
    public sealed class PsProjectTargetInfo
    {
        private PsProjectInfo project;
        private PsProjectTargetId id;
        private string name;
        private string targetFrameworkMoniker;
        private string targetFrameworkAlias;
        private string outputPath;
        private bool isSupported;
        private LibraryCompatibilitySet targetFrameworks;
        private ProjectAspectInfo aspectInfo;
        private ProjectTargetWatcher watcher;
        /// <summary>
        /// MSBuild global properties for this target: the project's own properties, plus
        /// TargetFramework set to the alias when there is one. The alias-based constructor never
        /// assigns it, so it stays null there.
        /// </summary>
        private ImmutableDictionary<string, string> buildProperties;

        /// <summary>
        /// [Reference] marks the owning project as a link, not a child owned by this target.
        /// </summary>
        [Reference]
        public PsProjectInfo Project => project;

        public PsProjectTargetId Id => id;

        public string Name => name;

        public string TargetFrameworkMoniker => targetFrameworkMoniker;

        public string TargetFrameworkAlias => targetFrameworkAlias;

        public PsSolutionInfo Solution => this.Project.Solution;

        public string OutputPath => outputPath;

        /// <summary>
        /// Fixed at construction: computed by the local IsSupportedImpl in the full constructor, or
        /// taken from the argument in the alias-based one.
        /// </summary>
        public bool IsSupported => isSupported;

        [Reference]
        public LibraryCompatibilitySet TargetFrameworks => targetFrameworks;

        [Reference]
        public ProjectAspectInfo AspectInfo
        {
            // No constructor assigns it, so it is null until a caller sets it.
            get => aspectInfo;
            set => aspectInfo = value;
        }

        [Reference]
        internal ProjectTargetWatcher Watcher => watcher;

        /// <summary>
        /// Doubled braces emit literal braces; with Id X and no aspect info the result is
        /// {PsProjectTargetInfo Id=X, Aspects=}.
        /// </summary>
        public override string ToString() =>
            $"{{PsProjectTargetInfo Id={Id}, Aspects={AspectInfo}}}";

        public bool IsShared => this.Project.IsShared;

        /// <summary>
        /// [Child] makes the dictionary part of this object's aggregate; callers reach it only
        /// through the MSBuild helpers below.
        /// </summary>
        [Child]
        private ImmutableDictionary<string, string> BuildProperties => this.buildProperties;

        /// <summary>
        /// Not set by any constructor, so it is null until internal code assigns it.
        /// </summary>
        public IReadOnlyDictionary<string, ResolvedAssemblyReference> ResolvedAssemblyReferences { get; internal set; }

        /// <summary>
        /// For alias net6.0 on project Foo, the name becomes "Foo (net6.0)" and
        /// TargetFramework=net6.0 is added to the project's build properties. A null alias means
        /// the single target of a project that does not multi-target.
        /// </summary>
        internal static async ValueTask<PsProjectTargetInfo> CreateAsync( [Required] PsProjectInfo project,
                                                                          [Required] SolutionParserActor solutionParserActor,
                                                                          [Required] VisualStudioWorkspace workspace,
                                                                          string targetFrameworkAlias )
        {
            if ( project.IsShared )
            {
                throw new AssertionFailedException( "Cannot create a target for a shared project." );
            }

            // Create the target.
            var id = new PsProjectTargetId( project.Id, targetFrameworkAlias );

            string name = null;
            string targetFrameworkMoniker = null, outputPath = null;
            LibraryCompatibilitySet targetFrameworks = null;
            ImmutableDictionary<string, string> buildProperties;
            if ( targetFrameworkAlias != null )
            {
                name = project.Name + " (" + targetFrameworkAlias + ")";

                // Provisional moniker from NuGet's parse of the alias; the MSBuild-evaluated value
                // below replaces it.
                targetFrameworkMoniker = NuGetFramework.Parse( targetFrameworkAlias ).DotNetFrameworkName;

                buildProperties = project.BuildProperties.Add( "TargetFramework", targetFrameworkAlias );
            }
            else
            {
                name = project.Name;
                buildProperties = project.BuildProperties;
            }

            if ( !project.IsShared )
            {
                // Evaluating with the per-target properties makes TargetFrameworkMoniker and
                // TargetPath resolve for this framework rather than the project's default.
                var (evaluatedMoniker, outputRelativePath) = await project.MSBuild.ExecuteReadAsync(
                    project.DteProject,
                    buildProperties,
                    p =>
                        (
                            p.GetPropertyValue( "TargetFrameworkMoniker" ),
                            p.GetPropertyValue( "TargetPath" )
                        ) );
                // The evaluated value wins even when null, which leaves targetFrameworks null and
                // makes the target unsupported.
                targetFrameworkMoniker = evaluatedMoniker;

			    if (outputRelativePath != null)
                {
                    // Path.Combine returns outputRelativePath unchanged when it is already rooted;
                    // otherwise it is resolved against the project file's directory.
                    outputPath = Path.Combine(Path.GetDirectoryName(project.FilePath), outputRelativePath);
                }

                // Parse the TargetFrameworkMoniker string.
                if ( targetFrameworkMoniker != null )
                {
                    targetFrameworks = FrameworkVersionUtils.ParseMoniker( targetFrameworkMoniker );
                }
            }

            // The full constructor computes support and starts the watcher.
            return new PsProjectTargetInfo( id, project, targetFrameworkAlias, name, targetFrameworkMoniker,
                buildProperties, outputPath, targetFrameworks, solutionParserActor, workspace );
        }

        /// <summary>
        /// Takes the moniker and support flag from the caller instead of evaluating MSBuild; it
        /// sets neither build properties nor a watcher.
        /// </summary>
        protected PsProjectTargetInfo(
            [Required] PsProjectInfo project,
            string targetFrameworkAlias = null,
            string targetFrameworkMoniker = null,
            string outputPath = null,
            bool isSupported = false )
        {
            if ( project.IsShared )
            {
                throw new AssertionFailedException( "Cannot create a target for a shared project." );
            }

            this.project = project;
            this.targetFrameworkAlias = targetFrameworkAlias;
            this.id = new PsProjectTargetId( project.Id, targetFrameworkAlias );

            // Since Project.IsMultiTargeting is constant (it is never changing, even from loaded to netstandard),
            // the following assertion will not be fulfilled only if a bug in the code.
            if ( this.Project.IsMultiTargeting != (targetFrameworkAlias != null) )
            {
                throw new AssertionFailedException();
            }

            if ( targetFrameworkAlias != null )
            {
                this.name = this.Project.Name + " (" + targetFrameworkAlias + ")";

                var _targetFrameworkAlias = NuGetFramework.Parse( targetFrameworkAlias );
                this.targetFrameworkMoniker = _targetFrameworkAlias.DotNetFrameworkName;
            }
            else
            {
                this.name = this.Project.Name;
            }
            this.targetFrameworkMoniker = targetFrameworkMoniker;
            this.outputPath = outputPath;
            if ( this.TargetFrameworkMoniker != null )
            {
                // Parsed after the moniker is assigned, so TargetFrameworks matches
                // TargetFrameworkMoniker.
                this.targetFrameworks = FrameworkVersionUtils.ParseMoniker( this.TargetFrameworkMoniker );
            }
            this.isSupported = isSupported;
        }

        /// <summary>
        /// Used by CreateAsync; every field is assigned before support is computed because the
        /// check reads Project and TargetFrameworks.
        /// </summary>
        protected PsProjectTargetInfo(
            PsProjectTargetId id,
            PsProjectInfo project,
            string targetFrameworkAlias,
            string name,
            string targetFrameworkMoniker,
            ImmutableDictionary<string, string> buildProperties,
            string outputPath,
            LibraryCompatibilitySet targetFrameworks,
            SolutionParserActor solutionParserActor,
            VisualStudioWorkspace workspace )
        {
            this.id = id;
            this.project = project;
            this.targetFrameworkAlias = targetFrameworkAlias;
            this.name = name;
            this.targetFrameworkMoniker = targetFrameworkMoniker;
            this.buildProperties = buildProperties;
            this.outputPath = outputPath;
            this.targetFrameworks = targetFrameworks;
            this.isSupported = IsSupportedImpl();
            // Created last so the watcher receives a fully initialized instance.
            this.watcher = new ProjectTargetWatcher( this, solutionParserActor, workspace );

            // Inside the constructor this local function takes precedence over the private method
            // of the same name. Checks run in order: project support, shared, parsed frameworks
            // present, compatibility with the core package, not UWP.
            bool IsSupportedImpl()
            {
                if ( !this.Project.IsSupported )
                {
                    return false;
                }

                if ( this.IsShared )
                {
                    return true;
                }

                try
                {
                    // Null when no moniker was evaluated or parsing produced no set.
                    if ( this.TargetFrameworks == null )
                    {
                        TraceUtility.TraceWarning( "FrameworkVersionUtils.GetTargetFramework returned null, project cannot be considered as supported." );
                        return false;
                    }

                    if ( !PackageCompatibilitySet.CorePackage.IsCompatible( this.TargetFrameworks ) )
                    {
                        TraceUtility.TraceInformation( "Incomptaible TargetFramework: {0}", this.TargetFrameworks );
                        return false;
                    }

                    if ( this.Project.IsUwp )
                    {
                        TraceUtility.TraceInformation( "Uwp projects are not supported." );
                        return false;
                    }
                }
                catch ( TransientCodeModelException )
                {
                    // A transient code-model failure while querying the project counts as
                    // unsupported instead of propagating.
                    TraceUtility.TraceWarning( "Project cannot be considered as supported because TransientCodeModelException was thrown." );
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Runs a read against the project's MSBuild evaluation with this target's global
        /// properties, so a multi-targeting project is evaluated for this alias.
        /// </summary>
        public ValueTask<T> ExecuteReadAsync<T>( Func<Microsoft.Build.Evaluation.Project, T> readFunction ) =>
            this.Project.MSBuild.ExecuteReadAsync( this.Project.DteProject, this.BuildProperties, readFunction );

        /// <summary>
        /// Write counterpart, applied through the same per-target evaluation.
        /// </summary>
        public ValueTask ExecuteWriteAsync( Action<Microsoft.Build.Evaluation.Project> writeAction ) =>
            this.Project.MSBuild.ExecuteWriteAsync( this.Project.DteProject, this.BuildProperties, writeAction );

        /// <summary>
        /// Reads one evaluated property under this target's properties.
        /// </summary>
        public ValueTask<string> GetEvaluatedPropertyValueAsync( string propertyName ) =>
            this.Project.MSBuild.GetEvaluatedPropertyValueAsync( this.Project.DteProject, this.BuildProperties, propertyName );

        /// <summary>
        /// Member form of the support check, with the same order and outcomes as the constructor's
        /// local function.
        /// </summary>
        private bool IsSupportedImpl()
        {
            if ( !this.Project.IsSupported )
            {
                return false;
            }

            if ( this.IsShared )
            {
                return true;
            }

            try
            {
                if ( this.TargetFrameworks == null )
                {
                    TraceUtility.TraceWarning( "FrameworkVersionUtils.GetTargetFramework returned null, project cannot be considered as supported." );
                    return false;
                }

                if ( !PackageCompatibilitySet.CorePackage.IsCompatible( this.TargetFrameworks ) )
                {
                    TraceUtility.TraceInformation( "Incomptaible TargetFramework: {0}", this.TargetFrameworks );
                    return false;
                }

                if ( this.Project.IsUwp )
                {
                    TraceUtility.TraceInformation( "Uwp projects are not supported." );
                    return false;
                }
            }
            catch ( TransientCodeModelException )
            {
                TraceUtility.TraceWarning( "Project cannot be considered as supported because TransientCodeModelException was thrown." );
                return false;
            }

            return true;
        }
    }
}
