/*
 * Describes one target framework of a project, taken from its alias or moniker, together with that
 * target's MSBuild view, Roslyn project, output path and whether it is supported. CreateAsync is
 * the asynchronous path. It resolves the alias (reading it from MSBuild for single-target
 * projects), derives the name, moniker and library set, reads TargetPath through a per-target
 * MSBuild accessor, and then calls the private constructor, which computes support and creates the
 * watcher. The internal constructor builds the same descriptive data synchronously from values it
 * is given. Its instances carry no Roslyn project, NuGet framework, watcher or MSBuild accessor.
 * Reads and writes through ExecuteReadAsync, ExecuteWriteAsync and GetEvaluatedPropertyValueAsync
 * all go through the per-target accessor.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using NuGet.Frameworks;
using PostSharp.Patterns;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Services.TargetFramework;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.Services.TargetFramework.TargetFrameworks;

namespace PostSharp.VisualStudio.Model.ProjectSystem
{
    /// <summary>
    /// Information about a given targeting in a project, as it was filtered by the MsBuild solution setting.
    /// </summary>
    [NotifyPropertyChanged( PreventFalsePositives = true )]
    [ReaderWriterSynchronized]
    public sealed class PsProjectTargetInfo
    {
        private PsProjectInfo project;
        private PsProjectTargetId id;
        private Project roslynProject;
        private string name;
        private string targetFrameworkMoniker;
        private NuGetFramework targetFramework;
        private string outputPath;
        /// <summary>
        /// In the internal constructor this comes from the caller; in the private constructor it is
        /// computed by IsSupportedImpl.
        /// </summary>
        private bool isSupported;
        /// <summary>
        /// Library compatibility set parsed from the moniker; IsSupportedImpl checks it against the
        /// core package.
        /// </summary>
        private LibraryCompatibilitySet targetFrameworks;
        private ProjectAspectInfo aspectInfo;
        private ProjectTargetWatcher watcher;
        private ConfiguredProjectAccessor msBuild;

        /// <summary>
        /// Builds a target from plain values without MSBuild or Roslyn access. A non-null alias is
        /// required exactly when the project is multi-targeting.
        /// </summary>
        internal PsProjectTargetInfo( [Required] PsProjectInfo project,
                                      string targetFrameworkMoniker = null,
                                      string targetFrameworkAlias = null,
                                      string outputPath = null,
                                      bool isSupported = false )
        {
            this.project = project;
            this.id = new PsProjectTargetId( project.Id, targetFrameworkAlias );

            // Throws in both mismatched cases: a multi-targeting project without an alias, or a
            // single-target project with one.
            if ( this.Project.IsMultiTargeting != (targetFrameworkAlias != null) )
                throw new AssertionFailedException();

            if ( targetFrameworkAlias != null )
            {
                // Example: project "Lib" with alias "net48" gets the name "Lib (net48)", and the
                // moniker is the NuGet full name of net48.
                this.name = this.Project.Name + " (" + targetFrameworkAlias + ")";
                var framework = NuGetFramework.Parse( targetFrameworkAlias );
                this.targetFrameworkMoniker = framework.DotNetFrameworkName;
            }
            else
            {
                this.name = this.Project.Name;
            }

            // An explicit moniker argument takes precedence over the one derived from the alias;
            // if both are null, the moniker stays null.
            this.targetFrameworkMoniker = targetFrameworkMoniker ?? this.targetFrameworkMoniker;
            this.outputPath = outputPath;

            // With no moniker, TargetFrameworks stays null.
            if ( this.TargetFrameworkMoniker != null )
                this.targetFrameworks = FrameworkVersionUtils.ParseMoniker( this.TargetFrameworkMoniker );

            this.isSupported = isSupported;
        }

        /// <summary>
        /// Used only by CreateAsync, which has already derived every value.
        /// </summary>
        private PsProjectTargetInfo( PsProjectTargetId id,
                                     PsProjectInfo project,
                                     NuGetFramework targetFramework,
                                     Project roslynProject,
                                     string name,
                                     string targetFrameworkMoniker,
                                     string outputPath,
                                     LibraryCompatibilitySet targetFrameworks,
                                     ProjectSymbolParserActor solutionParserActor,
                                     ConfiguredProjectAccessor msBuild )
        {
            this.id = id;
            this.project = project;
            this.roslynProject = roslynProject;
            this.name = name;
            this.targetFramework = targetFramework;
            this.targetFrameworkMoniker = targetFrameworkMoniker;
            this.outputPath = outputPath;
            this.targetFrameworks = targetFrameworks;
            // Must run after project and targetFrameworks are assigned, because IsSupportedImpl
            // reads Project and TargetFrameworks.
            this.isSupported = this.IsSupportedImpl();
            // The watcher receives this partly constructed instance, so it is created after the
            // descriptive fields are set.
            this.watcher = new ProjectTargetWatcher( this, solutionParserActor );
            this.msBuild = msBuild;
        }

        [Reference]
        public PsProjectInfo Project => this.project;

        public PsProjectTargetId Id => this.id;

        [Reference]
        public Project RoslynProject => this.roslynProject;

        public string Name => this.name;

        public string TargetFrameworkMoniker => this.targetFrameworkMoniker;

        public NuGetFramework TargetFramework => this.targetFramework;

        public PsSolutionInfo Solution => this.Project.Solution;

        public string OutputPath => this.outputPath;

        public bool IsSupported => this.isSupported;

        [Reference]
        public LibraryCompatibilitySet TargetFrameworks => this.targetFrameworks;

        [Reference]
        public ProjectAspectInfo AspectInfo
        {
            get => this.aspectInfo;
            set => this.aspectInfo = value;
        }

        [Reference]
        internal ProjectTargetWatcher Watcher => this.watcher;

        internal ConfiguredProjectAccessor MsBuild => this.msBuild;


        /// <summary>
        /// For a multi-targeting project, adds TargetFramework as an extra property so that
        /// evaluation sees this one target. Single-target projects share the parent's accessor
        /// unchanged.
        /// </summary>
        private static ConfiguredProjectAccessor GetMsBuild( PsProjectInfo parent,
                                                        string targetFrameworkAlias)
        {
            var result = parent.MsBuild;

            if (parent.IsMultiTargeting)
                result = result.WithAdditionalProperty( "TargetFramework", targetFrameworkAlias );

            return result;
        }

        /// <summary>
        /// Returns null instead of throwing when the target framework cannot be determined, so
        /// callers must handle a missing target.
        /// </summary>
        internal static async ValueTask<PsProjectTargetInfo> CreateAsync(
                                                        [Required] PsProjectInfo project,
                                                        [Required] Project roslynProject,
                                                        [Required] ProjectSymbolParserActor solutionParserActor,
                                                        string targetFrameworkAlias )
        {
            PsProjectTargetId id = new PsProjectTargetId( project.Id, targetFrameworkAlias );

            if (targetFrameworkAlias == null)
            {
                // This should happen only in a multitargeted project.
                if (project.IsMultiTargeting)
                {
                    TraceUtility.TraceWarning( $"Unknown target framework for multitargeted project '{project.Name}'." );
                    return null;
                }
                else
                {
                    // A single-target project has no alias from the caller, so it is read from the
                    // project itself.
                    targetFrameworkAlias = await GetTargetFrameworkAliasAsync( project );
                }
            }

            // Also catches an empty or null result from GetTargetFrameworkAliasAsync, such as a
            // missing TargetFrameworkVersion.
            if ( string.IsNullOrEmpty( targetFrameworkAlias ) )
            {
                // This is frequent for multi-targeted project in the root project in the projects tree.
                TraceUtility.TraceWarning( $"Unknown target framework for project '{project.Name}'." );
                return null;
            }

            // Unlike the internal constructor, the alias is appended even for single-target
            // projects, for example "App (net472)".
            var name = project.Name + " (" + targetFrameworkAlias + ")";
            var dotNetFramework = NuGetFramework.Parse(targetFrameworkAlias);
            var targetFrameworkMoniker = dotNetFramework.DotNetFrameworkName;
            var libraries = FrameworkVersionUtils.ParseMoniker( targetFrameworkMoniker );
            var msBuild = GetMsBuild( project, targetFrameworkAlias );
            // TargetPath is read from the per-target evaluation, so in a multi-targeted project
            // each target gets its own path.
            string outputPath = await msBuild.ExecuteReadAsync( p => p.GetPropertyValue( "TargetPath" ) );

            string fullOutputPath = null;

            // A relative TargetPath is resolved against the project file's directory; Path.Combine
            // returns an already rooted path unchanged.
            if ( outputPath != null )
                fullOutputPath = Path.Combine( Path.GetDirectoryName( project.FilePath ), outputPath );

            return new PsProjectTargetInfo(
                                    id, 
                                    project,
                                    dotNetFramework,
                                    roslynProject,
                                    name,
                                    targetFrameworkMoniker,
                                    fullOutputPath,
                                    libraries,
                                    solutionParserActor,
                                    msBuild );
        }

        /// <summary>
        /// CPS projects expose TargetFramework directly. Other projects give
        /// TargetFrameworkVersion, which is converted to a moniker, and return null when that
        /// property is empty.
        /// </summary>
        private static async ValueTask<string> GetTargetFrameworkAliasAsync( PsProjectInfo project )
        {
            if ( project.IsCps )
                return await project.ExecuteReadAsync( p => p.GetPropertyValue( "TargetFramework" ) );

            var version = await project.ExecuteReadAsync( p => p.GetPropertyValue( "TargetFrameworkVersion" ) );

            if ( string.IsNullOrEmpty( version ) )
                return null;

            return FrameworkVersionUtils.GetDotNetFrameworkMonikerFromVersion( version );
        }

        public override string ToString()
        {
            return $"{{PsProjectTargetInfo Id={this.Id}, Aspects={this.AspectInfo}}}";
        }

        /// <summary>
        /// The delegate runs against the per-target accessor, so multi-targeted reads see this
        /// target's TargetFramework property.
        /// </summary>
        public ValueTask<T> ExecuteReadAsync<T>( Func<Microsoft.Build.Evaluation.Project,T> readFunction)
        {
            return this.MsBuild.ExecuteReadAsync( readFunction );
        }

        public ValueTask ExecuteWriteAsync( Action<Microsoft.Build.Evaluation.Project> writeAction )
        {
            return this.MsBuild.ExecuteWriteAsync( writeAction );
        }

        public ValueTask<string> GetEvaluatedPropertyValueAsync( string propertyName )
        {
            return this.MsBuild.GetEvaluatedPropertyValueAsync( propertyName );
        }

        /// <summary>
        /// Assembly references resolved for this target, keyed by string; only code with internal
        /// access assigns it.
        /// </summary>
        private ImmutableDictionary<string, ResolvedAssemblyReference> resolvedAssemblyReferences;


        [Child]
        public ImmutableDictionary<string, ResolvedAssemblyReference> ResolvedAssemblyReferences
        {
            get => this.resolvedAssemblyReferences;
            internal set => this.resolvedAssemblyReferences = value;
        }


        /// <summary>
        /// Returns false when the core package is incompatible with TargetFrameworks, when the
        /// project is UWP, or when either check throws TransientCodeModelException. Otherwise it
        /// returns true. The compatibility check runs first, so an incompatible UWP project logs
        /// only the framework message.
        /// </summary>
        private bool IsSupportedImpl()
        {
            try
            {
                if (!PackageCompatibilitySet.CorePackage.IsCompatible(this.TargetFrameworks))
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
            // This happens when we tamper with the IDocument.ContentType for PostSharp.config.
            catch (TransientCodeModelException)
            {
                // The exception is turned into an unsupported result, so target creation continues
                // instead of failing.
                TraceUtility.TraceWarning( "Project cannot be considered as supported because TransientCodeModelException was thrown." );
                return false;
            }

            return true;
          
        }
    }
}
