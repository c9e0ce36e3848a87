/*
 * Checks, when a solution build begins, whether the C#-kind projects in the open solution
 * reference assemblies or use multicast aspects whose NuGet packages are not installed, and offers
 * a wizard to add them. OnIdeInitialized must run first: it subscribes to solution build events,
 * obtains the DTE and fills the MEF imports that the checks rely on. UpdateSolution_Begin then
 * calls FindInconsistentPackageDependencies. That method walks each project's references
 * transitively, plus the multicast aspects declared in the solution and project PostSharp
 * documents. It maps each hit to a required package through two static tables and collects those
 * missing per project for FixPackageDependencyProcess.
 */
using PostSharp.Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Build.Evaluation;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.View.Dialogs.PackageDependency;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using VSLangProj;
using PostSharp.Settings;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.ComponentModel.Composition;
using System.Collections.Immutable;
using PostSharp.VisualStudio.Services.Serialization;

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    [Export( typeof( IPackageExtensionService ) )]
    [Export( typeof( IPackageDependencyManager ) )]
    [Synchronized]
    internal class PackageDependencyManager : IPackageExtensionService, IDisposable, IVsUpdateSolutionEvents, IPackageDependencyManager
    {
        const string skipPostSharpConstant = "SkipPostSharp";

        /// <summary>
        /// Treats two references as equal when both name and version match. Hashing uses only the
        /// name, so versions of the same assembly share a bucket but remain distinct set entries.
        /// </summary>
        private class ReferenceComparer : IEqualityComparer<Reference>
        {
            public bool Equals( Reference x, Reference y )
            {
                return x.Name == y.Name &&
                       x.Version == y.Version;
            }

            public int GetHashCode( Reference obj )
            {
                return obj.Name.GetHashCode();
            }
        }

        [Reference]
        [Import]
        private INuGetService nuGetService;
        
        [Reference]
        [Import]
        private IOptionsService optionsService;

        [Reference]
        private IVsSolutionBuildManager2 solutionBuildManager = null;
        private uint updateSolutionEventsCookie = 0;
        [Reference]
        private DTE2 dte;
        /// <summary>
        /// Keys are matched against references through DependencySpec.Matches; the value is the
        /// package that must be installed when a match is found, e.g. a reference matching
        /// PostSharpLibrary requires ExistingPostSharpPackage.
        /// </summary>
        private static readonly ImmutableDictionary<DependencySpec, DependencySpec> referencePackageMap;
        /// <summary>
        /// Keyed by the exact AttributeNamespace string of a multicast aspect; an aspect whose
        /// namespace differs by even one character has no required package.
        /// </summary>
        private static readonly ImmutableDictionary<string, DependencySpec> multicastAspectPackageMap;

        static PackageDependencyManager()
        {
            // mapping between references (as key) and the package that sould replace these references (as value)
            referencePackageMap = new Dictionary<DependencySpec, DependencySpec> {
                { DependencySpec.PostSharpLibrary, DependencySpec.ExistingPostSharpPackage},
                { DependencySpec.NewDiagnosticsPatternsPackage, DependencySpec.NewDiagnosticsPatternsPackage},
                { DependencySpec.ThreadingPatternsPackage, DependencySpec.ThreadingPatternsPackage},
                { DependencySpec.ModelPatternsPackage, DependencySpec.ModelPatternsPackage},
            }.ToImmutableDictionary();

            // mapping between multicast aspects (as key) and the package that sould provide the aspect (as value)
            multicastAspectPackageMap = new Dictionary<string, DependencySpec>{
                { "clr-namespace:PostSharp.Patterns.Diagnostics;assembly:PostSharp.Patterns.Diagnostics", DependencySpec.ExistingDiagnosticsPatternsPackage},
                { "clr-namespace:PostSharp.Patterns.Threading;assembly:PostSharp.Patterns.Threading", DependencySpec.ThreadingPatternsPackage},
            }.ToImmutableDictionary();
        }

        /// <summary>
        /// Accumulates into the caller's set every reference of the project and, recursively, of
        /// the projects those references point to.
        /// </summary>
        private void PopulateTransitiveReferences( VSProject project, HashSet<Reference> references )
        {
            if ( project == null || project.References == null )
                return;

            foreach ( Reference reference in project.References )
            {
                // Add returns false for a reference already seen, which skips it and also stops
                // endless recursion when project references form a cycle.
                if ( !references.Add( reference ) )
                    continue;

                // go transitively
                Project referencedProject = reference.SourceProject;
                if ( referencedProject != null )
                {
                    var vsreferencedProject = referencedProject.Object as VSProject;
                    if ( vsreferencedProject != null )
                    {
                        this.PopulateTransitiveReferences( vsreferencedProject, references );
                    }
                }
            }
        }


        /// <summary>
        /// Builds a map from each project to the packages it needs but lacks. The result is empty
        /// unless at least one scanned project has NewPostSharpPackage installed.
        /// </summary>
        public Dictionary<Project, List<DependencySpec>>
            FindInconsistentPackageDependencies( ProjectCollection projectCollection )
        {
            var inconsistentProjects = new Dictionary<Project, List<DependencySpec>>();
            var solutionDocument = ProjectDocument.GetInstance( this.dte.Solution, false );
            // Solution-level aspects are read once here but applied to every project in the loop
            // below, since each project is checked for its own package installation.
            var psslnMulticastAttributes = solutionDocument?.GetMulticastAspects();

            bool postsharpUsed = false;

            foreach ( Project project in this.dte.Solution.Projects )
            {
                // Only projects whose Kind equals one of these two GUIDs are analysed; solution
                // folders and other project types are skipped.
                if ( project.Kind == "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}" ||
                     project.Kind == "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}" )
                {
                    var vsProject = project.Object as VSProject;

                    if ( vsProject == null )
                        continue;

                    var msBuildProject = project.GetMSBuildProject();
                    if ( msBuildProject == null )
                        continue;

                    var skipPostsharp = msBuildProject.GetProperty( skipPostSharpConstant );

                    // Case-insensitive test, so a SkipPostSharp value of "True" or "TRUE" also
                    // excludes the project.
                    if ( skipPostsharp?.EvaluatedValue.ToLowerInvariant() == "true" )
                        continue;

                    // Once one project has the package, further lookups are skipped by the
                    // short-circuit.
                    if ( !postsharpUsed && this.nuGetService.IsPackageInstalled( project, DependencySpec.NewPostSharpPackage ) )
                    {
                        postsharpUsed = true;
                    }


                    // Package names listed in the PostSharpIgnoredPackages MSBuild property are
                    // never reported for this project.
                    var ignoredPackages = msBuildProject.GetPropertyValue( "PostSharpIgnoredPackages" ).GetSeparatedList().ToArray();
                    // A fresh set per project, so references shared between projects are reported
                    // against each one that reaches them.
                    var references = new HashSet<Reference>( new ReferenceComparer() );

                    PopulateTransitiveReferences( vsProject, references );

                    // process references
                    foreach ( Reference reference in references )
                    {
                        // Local copy captured by the Where filter, which GetInconsistentPackages
                        // enumerates during this same iteration.
                        var localReference = reference;

                        this.GetInconsistentPackages(
                            referencePackageMap.Where( p => p.Key.Matches( localReference ) ),
                            ignoredPackages,
                            project,
                            inconsistentProjects );
                    }

                    // process multicast attributes in PostSharp project file
                    var projectDocument = ProjectDocument.GetInstance( project, false );
                    var psprojMulticastAttributes = projectDocument?.GetMulticastAspects();

                         // Applies the solution-wide aspects to this project.
                         this.GetInconsistentProjectsForPostSharpProjectFile(
                             psslnMulticastAttributes,
                            ignoredPackages,
                            project,
                            inconsistentProjects );

                    // Then the project's own aspects; null from either document is handled inside
                    // the callee.
                    this.GetInconsistentProjectsForPostSharpProjectFile(
                        psprojMulticastAttributes,
                       ignoredPackages,
                       project,
                       inconsistentProjects );
                }
            }

            if (!postsharpUsed)
            {
                // If the current solution doesn't use PostSharp at all, ignore inconsistent package dependencies
                TraceUtility.TraceInformation("PostSharp NuGet package is not installed to any project in the current solution, cannot provide any inconsistent package dependencies.");
                // Any findings collected above are discarded, so no wizard is shown for solutions
                // without PostSharp.
                return new Dictionary<Project, List<DependencySpec>>( 0 );
            }

            return inconsistentProjects;
        }

        /// <summary>
        /// Looks up each aspect's namespace in multicastAspectPackageMap and hands the matching
        /// package, if any, to GetInconsistentPackages.
        /// </summary>
        private void GetInconsistentProjectsForPostSharpProjectFile(
          XmlCustomAttributeModel[] psslnMulticastAttributes,
        string[] ignoredPackages,
        Project project,
        Dictionary<Project, List<DependencySpec>> inconsistentProjects)
        {
            // process multicast attributes in PostSharp project file 
            if (psslnMulticastAttributes == null)
            {
                // A missing PostSharp project document yields null here and adds nothing.
                return;
            }

            foreach (var multicastAttribute in psslnMulticastAttributes)
            {
                this.GetInconsistentPackages(
                multicastAspectPackageMap.Where(p => p.Key == multicastAttribute.AttributeNamespace),
                ignoredPackages,
                project,
                inconsistentProjects);
            }
        }

        /// <summary>
        /// Generic over the key type so that both the reference map and the aspect-namespace map
        /// share this logic. Only the required package (Value) is examined.
        /// </summary>
        private void GetInconsistentPackages<T>(
            IEnumerable<KeyValuePair<T, DependencySpec>> source,
            string[] ignoredPackages,
            Project project,
            Dictionary<Project, List<DependencySpec>> inconsistentProjects )
        {
            foreach ( var globalDependency in source )
            {
                // Ignored names are compared against the package name exactly and with case
                // sensitivity, as string array Contains does.
                if ( ignoredPackages.Contains( globalDependency.Value.Name ) )
                    continue;

                if ( this.nuGetService.IsPackageInstalled( project, globalDependency.Value ) )
                    continue;

                List<DependencySpec> ignoredDependencies;
                // The per-project list is created only when the first missing package is found, so
                // projects with nothing missing never appear in the result.
                if ( !inconsistentProjects.TryGetValue( project, out ignoredDependencies ) )
                {
                    ignoredDependencies = new List<DependencySpec>();
                    inconsistentProjects.Add( project, ignoredDependencies );
                }

                ignoredDependencies.Add( globalDependency.Value );
            }
        }

        public void Dispose()
        {
            // Unsubscribes using the cookie returned by AdviseUpdateSolutionEvents in
            // OnIdeInitialized.
            if ( this.solutionBuildManager != null || this.updateSolutionEventsCookie > 0 )
            {
                this.solutionBuildManager.UnadviseUpdateSolutionEvents( this.updateSolutionEventsCookie );
            }
        }

        void IPackageExtensionService.OnIdeInitialized()
        {
            this.solutionBuildManager = (IVsSolutionBuildManager2)ServiceProvider.GlobalProvider.GetService( typeof( SVsSolutionBuildManager ) );
            uint cookie;
            // Registers this instance for build events; the cookie is kept so Dispose can
            // unregister it.
            this.solutionBuildManager.AdviseUpdateSolutionEvents( this, out cookie );
            this.updateSolutionEventsCookie = cookie;

            this.dte = (DTE2)ServiceProvider.GlobalProvider.GetService( typeof( SDTE ) );

            var componentModel = (IComponentModel)ServiceProvider.GlobalProvider.GetService( typeof( SComponentModel ) );
            // Fills the [Import] fields such as nuGetService and optionsService;
            // UpdateSolution_Begin dereferences them, so this must complete before any build
            // starts.
            componentModel.DefaultCompositionService.SatisfyImportsOnce( this );
        }

        /// <summary>
        /// Runs the check at the start of every solution build. It always returns S_OK without
        /// setting pfCancelUpdate, so the build proceeds whatever the outcome.
        /// </summary>
        int IVsUpdateSolutionEvents.UpdateSolution_Begin( ref int pfCancelUpdate )
        {
            var timer = Stopwatch.StartNew();
            
            // The check is skipped entirely when the user disabled dependency verification or the
            // NuGet service cannot be used.
            if ( this.optionsService.NuGetOptions.DependencyVerificationDisabled || !this.nuGetService.IsServiceAvailable )
                return VSConstants.S_OK;

            TraceUtility.TraceInformation( "Analyzing inconsistent package dependencies" );
            // Passed through to FindInconsistentPackageDependencies, which locates MSBuild
            // projects through GetMSBuildProject instead of this collection.
            var projectCollection = ProjectCollection.GlobalProjectCollection;
            var inconsistentProjects = this.FindInconsistentPackageDependencies( projectCollection );

            TraceUtility.TraceInformation("Analyzing inconsistent package dependencies: completed in {0} ms.", timer.ElapsedMilliseconds);
            // The wizard appears only when at least one project lacks a package.
            if ( inconsistentProjects.Count > 0 )
            {
                this.ShowProjectDependenciesWizard( inconsistentProjects );
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Wraps the per-project missing packages in a single-step wizard. ShowModal holds this
        /// event handler until the window closes.
        /// </summary>
        private void ShowProjectDependenciesWizard(
            Dictionary<Project, List<DependencySpec>> inconsistentProjects )
        {
            var process = new FixPackageDependencyProcess(
                this.nuGetService,
                this.optionsService,
                inconsistentProjects );

            var window = new VsWizardWindow( new IWizardProcess[] { process } );
            window.Title = "Add PostSharp package to projects";
            window.ShowModal();
        }

        /// <summary>
        /// The remaining build events need no handling and report success.
        /// </summary>
        int IVsUpdateSolutionEvents.UpdateSolution_Done( int fSucceeded, int fModified, int fCancelCommand )
        {
            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.UpdateSolution_StartUpdate( ref int pfCancelUpdate )
        {
            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.UpdateSolution_Cancel()
        {
            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.OnActiveProjectCfgChange( IVsHierarchy pIVsHierarchy )
        {
            return VSConstants.S_OK;
        }
    }
}
