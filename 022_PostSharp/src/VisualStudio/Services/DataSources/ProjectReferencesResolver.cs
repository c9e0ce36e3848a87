/*
 * Builds a map from assembly name to project file and target id for the current project target and
 * each project it references through Roslyn. References whose targets the solution model holds are
 * read directly. Other references are found in the MSBuild global project collection, or loaded
 * from disk. For these, a target framework is picked by nearest match to the referencing project's
 * framework. The first entry for an assembly name wins, and the project itself is added first.
 * ResolveReferences rebuilds the dictionary on each call and returns an immutable copy.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;
using System;
using System.Collections.Immutable;
using System.IO;
using ProjectReference = Microsoft.CodeAnalysis.ProjectReference;
using Microsoft.Build.Evaluation;
using NuGet.Frameworks;
using PostSharp.Settings;
using PostSharp.VisualStudio.Services.TargetFramework.TargetFrameworks;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [Synchronized]
    public sealed class ProjectReferencesResolver
    {
        private readonly PsProjectTargetInfo projectTarget;

        [Child( ItemsRelationship = RelationshipKind.Child )]
        private AdvisableDictionary<string, ResolvedAssemblyReference> references;

        public ProjectReferencesResolver( PsProjectTargetInfo projectTarget )
        {
            this.projectTarget = projectTarget;
        }

        public ImmutableDictionary<string, ResolvedAssemblyReference> ResolveReferences()
        {
            // A new dictionary on every call replaces the previous one, so entries from an earlier
            // resolution never carry over.
            this.references = new AdvisableDictionary<string, ResolvedAssemblyReference>();

            // The project's own assembly goes in before any reference, so a referenced project
            // with the same assembly name is ignored by AddReference.
            this.AddLoadedReference( this.projectTarget );

            foreach ( var roslynReference in this.projectTarget.RoslynProject.AllProjectReferences )
            {
                this.AddRoslynReference( roslynReference );
            }

            return this.references.ToImmutableDictionary();
        }

        private void AddRoslynReference( ProjectReference roslynReference )
        {
            var referenceTarget = this.projectTarget.Solution.ProjectTargetsByRoslynId[roslynReference.ProjectId];

            // A null lookup result means the solution model holds no target for that project, so
            // it is resolved through MSBuild instead.
            if ( referenceTarget != null )
            {
                this.AddLoadedReference( referenceTarget );
                return;
            }

            this.AddUnloadedReference( roslynReference );
        }

        private void AddReference( [Required] PsProjectTargetId referenceId, string referenceAssemblyName, string referenceFilePath )
        {
            // A reference lacking either an assembly name or a file path is dropped without
            // tracing.
            if ( string.IsNullOrEmpty( referenceAssemblyName ) || string.IsNullOrEmpty( referenceFilePath ) )
            {
                // Skip the reference.
                return;
            }

            // For duplicate assembly names the first file path and target id are kept; later ones
            // are ignored rather than overwriting or throwing.
            if ( !this.references.ContainsKey( referenceAssemblyName ) )
            {
                this.references.Add(
                    referenceAssemblyName,
                    new ResolvedAssemblyReference( referenceFilePath, referenceId ) );
            }
        }

        private void AddLoadedReference( PsProjectTargetInfo reference )
        {
            var referenceId = reference.Id;
            var referenceAssemblyName = reference.RoslynProject.AssemblyName;
            var referenceFilePath = reference.RoslynProject.FilePath;
            this.AddReference( referenceId, referenceAssemblyName, referenceFilePath );
        }

        private void AddUnloadedReference( ProjectReference roslynReference )
        {
            // Find the project.
            var referencedRoslynProject = this.projectTarget.RoslynProject.Solution.GetProject( roslynReference.ProjectId );

            // A project id the Roslyn solution cannot find is skipped.
            if ( referencedRoslynProject == null ) return;

            var referencedUnloadedProject = FindProject( referencedRoslynProject.FilePath );
            // Null means the project file is missing or failed to load, which LoadProject has
            // already traced.
            if ( referencedUnloadedProject == null )
            {
                return;
            }

            var targetFrameworksPropertyValue = referencedUnloadedProject.GetPropertyValue( "TargetFrameworks" );
            string targetFramework = null;

            // When the TargetFrameworks property is empty, targetFramework stays null and the id
            // carries no framework. Otherwise the listed frameworks are split and NuGet picks the
            // one nearest the referencing target's framework. For example, with
            // "net472;netstandard2.0" and a net48 referencing target, net472 is chosen.
            if ( !string.IsNullOrEmpty( targetFrameworksPropertyValue ) )
            {
                targetFramework = NuGetFrameworkUtility.GetNearest<string>(
                    targetFrameworksPropertyValue.SplitTargetFrameworksProperty(),
                    this.projectTarget.TargetFramework,
                    NuGetFramework.Parse );
            }

            // The id reuses the referencing project's solution configuration and platform names,
            // paired with the referenced project's file path.
            var referencedProjectId = new PsProjectTargetId( new PsProjectId( referencedRoslynProject.FilePath, this.projectTarget.Project.Id.SolutionConfigurationName, this.projectTarget.Project.Id.SolutionPlatformName), targetFramework );

            var referenceAssemblyName = referencedRoslynProject.AssemblyName;
            var referenceFilePath = referencedRoslynProject.FilePath;
            this.AddReference( referencedProjectId, referenceAssemblyName, referenceFilePath );
        }

        private static Project FindProject( [Required] string path )
        {
            foreach ( var project in Microsoft.Build.Evaluation.ProjectCollection.GlobalProjectCollection.LoadedProjects )
            {
                // Paths match ignoring case, and an already loaded project is reused instead of
                // being loaded a second time.
                if ( string.Equals( project.FullPath, path, StringComparison.OrdinalIgnoreCase ) )
                {
                    return project;
                }
            }

            return LoadProject( path );
        }

        /// <summary>
        /// Returns null after tracing when the file does not exist or loading throws; a successful
        /// load adds the project to the global collection.
        /// </summary>
        private static Project LoadProject( string path )
        {
            if ( File.Exists( path ) )
            {
                try
                {
                    return Microsoft.Build.Evaluation.ProjectCollection.GlobalProjectCollection.LoadProject( path );
                }
                catch ( Exception e )
                {
                    TraceUtility.TraceError( "Cannot load project {0}: {1}", path, e );
                }
            }
            else
            {
                TraceUtility.TraceWarning( "Reference to a nonexistent project file: {0}.", path );
            }

            return null;
        }
    }
}
