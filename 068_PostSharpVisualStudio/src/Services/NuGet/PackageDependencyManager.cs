/*
 * Checks, when a solution build begins, whether C# and VB.NET projects use PostSharp libraries or
 * aspects without having the matching NuGet packages installed, and offers a wizard to add them.
 * OnIdeInitialized must run first: it subscribes to solution build events and fills the service
 * fields that the later calls read. UpdateSolution_Begin then calls
 * FindInconsistentPackageDependencies, which collects each project's direct and transitive
 * assembly references plus the multicast aspects declared in the solution-level and project-level
 * PostSharp documents. Each of these is mapped to a required package through two static tables,
 * and every package that is neither installed nor ignored is recorded per project. A non-empty
 * result opens a modal wizard before the build continues.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.HQ;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Serialization;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.VisualStudio.View.Dialogs.PackageDependency;
using VSLangProj;
using GlobalServiceProvider = Microsoft.VisualStudio.Shell.ServiceProvider;


namespace PostSharp.VisualStudio.Services.NuGet
{
    /// <summary>
    /// Exported under two contracts and marked Synchronized, so build event callbacks and other
    /// callers go through the same object's synchronization.
    /// </summary>
    [Export(typeof (IPackageExtensionService))]
    [Export(typeof (IPackageDependencyManager))]
    [Synchronized]
    internal class PackageDependencyManager : IPackageExtensionService, IVsUpdateSolutionEvents, IPackageDependencyManager,
                                              IDisposable
    {
        /// <summary>
        /// MSBuild property that, when it evaluates to "true" in any letter case, excludes a
        /// project from the check.
        /// </summary>
        private const string skipPostSharpConstant = "SkipPostSharp";

        [Reference, Import]
        private INuGetService nuGetService;

        [Reference, Import]
        private IOptionsService optionsService;

        /// <summary>
        /// Set in OnIdeInitialized rather than imported; Dispose uses it to unsubscribe from build
        /// events.
        /// </summary>
        [Reference]
        private IVsSolutionBuildManager2 solutionBuildManager;

        /// <summary>
        /// Cookie returned by AdviseUpdateSolutionEvents. It stays 0 until subscription, which
        /// Dispose uses as the sign that nothing needs undoing.
        /// </summary>
        private uint updateSolutionEventsCookie;

        [Reference]
        private DTE2 dte;

        /// <summary>
        /// Maps a spec matched against an assembly reference (the key) to the package that must
        /// then be installed (the value). Only the PostSharp library entry maps to a different
        /// spec.
        /// </summary>
        private static readonly System.Collections.Immutable.ImmutableDictionary<DependencySpec, DependencySpec>
            referencePackageMap = new Dictionary<DependencySpec, DependencySpec>
                                  {
                                      {DependencySpec.PostSharpLibrary, DependencySpec.ExistingPostSharpPackage},
                                      {
                                          DependencySpec.NewDiagnosticsPatternsPackage,
                                          DependencySpec.NewDiagnosticsPatternsPackage
                                          },
                                      {
                                          DependencySpec.ThreadingPatternsPackage,
                                          DependencySpec.ThreadingPatternsPackage
                                          },
                                      {DependencySpec.ModelPatternsPackage, DependencySpec.ModelPatternsPackage}
                                  }.ToImmutableDictionary();

        /// <summary>
        /// Maps the namespace of a multicast aspect declared in a PostSharp document to the package
        /// that provides it; the key is compared with exact string equality.
        /// </summary>
        private static readonly
            System.Collections.Immutable.ImmutableDictionary<string, DependencySpec> multicastAspectPackageMap =
                new Dictionary<string, DependencySpec>
                {
                    {
                        "clr-namespace:PostSharp.Patterns.Diagnostics;assembly:PostSharp.Patterns.Diagnostics",
                        DependencySpec.ExistingDiagnosticsPatternsPackage
                        },
                    {
                        "clr-namespace:PostSharp.Patterns.Threading;assembly:PostSharp.Patterns.Threading",
                        DependencySpec.ThreadingPatternsPackage
                        }
                }.ToImmutableDictionary();

        /// <summary>
        /// Treats references as equal when both Name and Version match. The hash uses only Name,
        /// which stays consistent with Equals because equal references always share a name.
        /// </summary>
        private class ReferenceComparer : IEqualityComparer<Reference>
        {
            #region IEqualityComparer<Reference> Members

            public bool Equals(Reference x, Reference y)
            {
                return x.Name == y.Name && x.Version == y.Version;
            }

            public int GetHashCode(Reference obj)
            {
                return obj.Name.GetHashCode();
            }

            #endregion
        }

        /// <summary>
        /// Adds a project's references to the set and recurses into each referenced project's own
        /// references. Because HashSet.Add returns false for an already seen reference, recursion
        /// stops there, so shared or cyclic project references are visited once.
        /// </summary>
        private void PopulateTransitiveReferences(VSProject project, HashSet<Reference> references)
        {
            foreach (Reference reference in project.References)
            {
                if (references.Add(reference))
                {
                    EnvDTE.Project sourceProject = reference.SourceProject;
                    if (sourceProject != null)
                    {
                        var sourceVsProject = sourceProject.Object as VSProject;
                        if (sourceVsProject != null)
                        {
                            PopulateTransitiveReferences(sourceVsProject, references);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns each project that lacks at least one required package, mapped to those packages.
        /// Projects with no missing package are absent, so an empty dictionary means nothing to do.
        /// </summary>
        public Dictionary<EnvDTE.Project, List<DependencySpec>> FindInconsistentPackageDependencies(
            ProjectCollection projectCollection)
        {
            var inconsistentProjects = new Dictionary<EnvDTE.Project, List<DependencySpec>>();

            // The solution-level document is read once and its aspects are checked against every
            // project below; null when no such document exists.
            var solutionDocument = ProjectDocument.GetInstance(this.dte.Solution, false);
            var pssslnMulticastAspects = solutionDocument == null ? null : solutionDocument.GetMulticastAspects();

            foreach (EnvDTE.Project project in this.dte.Solution.Projects)
            {
                // Only projects whose Kind is one of these two GUIDs are checked; all others, such
                // as solution folders, are skipped.
                if (project.Kind != "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}" // C#, VB.NET
                    &&
                    project.Kind != "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}")
                {
                    continue;
                }

                Microsoft.Build.Evaluation.Project msbuildProject = project.GetMSBuildProject();
                if (msbuildProject != null)
                {
                    ProjectProperty skipPostSharpProperty = msbuildProject.GetProperty(skipPostSharpConstant);
                    if (skipPostSharpProperty != null && skipPostSharpProperty.EvaluatedValue.ToLowerInvariant() == "true")
                    {
                        continue;
                    }

                    // Package names listed in this property are never reported for this project;
                    // the comparison is with the spec's Name.
                    string[] ignoredPackages =
                        msbuildProject.GetPropertyValue("PostSharpIgnoredPackages").GetSeparatedList().ToArray();

                    var references = new HashSet<Reference>(new ReferenceComparer());
                    this.PopulateTransitiveReferences((VSProject) project.Object, references);
                    foreach (var r in references)
                    {
                        // For example, if a transitive reference matches the PostSharp library
                        // spec and the existing PostSharp package is neither ignored nor
                        // installed, the project gets an entry containing that package.
                        this.GetInconsistentPackages(
                            referencePackageMap.Where(p => p.Key.Matches(r)),
                            ignoredPackages,
                            project,
                            inconsistentProjects);
                    }

                    ProjectDocument projectDocument = ProjectDocument.GetInstance(project, false);
                    XmlCustomAttributeModel[] projectMulticastAspects = projectDocument == null
                                                                            ? null
                                                                            : projectDocument.GetMulticastAspects();

                    // Aspects from the solution-level document apply to every checked project, so
                    // they are tested against each one.
                    this.GetInconsistentProjectsForPostSharpProjectFile(
                        pssslnMulticastAspects,
                        ignoredPackages,
                        project,
                        inconsistentProjects);

                    this.GetInconsistentProjectsForPostSharpProjectFile(
                        projectMulticastAspects,
                        ignoredPackages,
                        project,
                        inconsistentProjects);
                }
            }

            return inconsistentProjects;
        }

        /// <summary>
        /// Does nothing when there is no document. Otherwise each aspect whose namespace has an
        /// entry in multicastAspectPackageMap is checked like a reference.
        /// </summary>
        private void GetInconsistentProjectsForPostSharpProjectFile(
            XmlCustomAttributeModel[] psslnMulticastAttributes,
            string[] ignoredPackages,
            EnvDTE.Project project,
            Dictionary<EnvDTE.Project, List<DependencySpec>> inconsistentProjects)
        {
            if (psslnMulticastAttributes == null)
            {
                return;
            }

            foreach (XmlCustomAttributeModel multicastAttribute in psslnMulticastAttributes)
            {
                this.GetInconsistentPackages(
                    multicastAspectPackageMap.Where(p => p.Key == multicastAttribute.AttributeNamespace),
                    ignoredPackages, project, inconsistentProjects);
            }
        }

        /// <summary>
        /// Generic over the map key so both tables can share it. A package is recorded only if it
        /// is not ignored and NuGet reports it as not installed; the project's list is created on
        /// its first missing package and then appended to.
        /// </summary>
        private void GetInconsistentPackages<T>(IEnumerable<KeyValuePair<T, DependencySpec>> source,
                                                string[] ignoredPackages, EnvDTE.Project project,
                                                Dictionary<EnvDTE.Project, List<DependencySpec>> inconsistentProjects)
        {
            foreach (KeyValuePair<T, DependencySpec> keyValuePair in source)
            {
                if (!ignoredPackages.Contains(keyValuePair.Value.Name) &&
                    !this.nuGetService.IsPackageInstalled(project, keyValuePair.Value))
                {
                    List<DependencySpec> projectPackageDependencies;
                    if (!inconsistentProjects.TryGetValue(project, out projectPackageDependencies))
                    {
                        projectPackageDependencies = new List<DependencySpec>();
                        inconsistentProjects.Add(project, projectPackageDependencies);
                    }

                    projectPackageDependencies.Add(keyValuePair.Value);
                }
            }
        }

        /// <summary>
        /// Unsubscribes only if OnIdeInitialized got a nonzero cookie; otherwise there is nothing
        /// to undo.
        /// </summary>
        public void Dispose()
        {
            if (this.solutionBuildManager != null && this.updateSolutionEventsCookie > 0)
            {
                this.solutionBuildManager.UnadviseUpdateSolutionEvents(this.updateSolutionEventsCookie);
            }
        }

        /// <summary>
        /// Fetches the build manager and DTE from the global provider, subscribes to build events,
        /// then satisfies the MEF imports for nuGetService and optionsService. Until this runs
        /// those fields are unset and UpdateSolution_Begin cannot work.
        /// </summary>
        void IPackageExtensionService.OnIdeInitialized()
        {
            this.solutionBuildManager =
                (IVsSolutionBuildManager2) GlobalServiceProvider.GlobalProvider.GetService(
                    typeof (SVsSolutionBuildManager));
            uint cookie;
            this.solutionBuildManager.AdviseUpdateSolutionEvents(this, out cookie);
            this.updateSolutionEventsCookie = cookie;
            this.dte = (DTE2) GlobalServiceProvider.GlobalProvider.GetService(typeof (SDTE));

            var componentModel =
                (IComponentModel) GlobalServiceProvider.GlobalProvider.GetService(typeof (SComponentModel));
            componentModel.DefaultCompositionService.SatisfyImportsOnce(this);
        }

        /// <summary>
        /// Runs before every solution build. It always returns 0 and never sets pfCancelUpdate, so
        /// the build goes on once the modal wizard closes.
        /// </summary>
        int IVsUpdateSolutionEvents.UpdateSolution_Begin(ref int pfCancelUpdate)
        {
            var stopwatch = Stopwatch.StartNew();

            // The options check comes before the NuGet availability check, so disabling
            // verification also skips querying NuGet.
            if ( this.optionsService.AdvancedOptions.DependencyVerificationDisabled )
            {
                return 0;
            }

            if (!this.nuGetService.IsServiceAvailable)
            {
                return 0;
            }

            TraceUtility.TraceInformation("Analyzing inconsistent package dependencies");


            ProjectCollection projectCollection = ProjectCollection.GlobalProjectCollection;

            var inconsistentProjects = this.FindInconsistentPackageDependencies(projectCollection);

            // The stopwatch was started on entry, so the logged time covers both option checks and
            // the scan.
            TraceUtility.TraceInformation(
                "Analyzing inconsistent package dependencies: completed in {0} ms.", stopwatch.ElapsedMilliseconds);

            if (inconsistentProjects.Count > 0)
            {
                this.ShowProjectDependenciesWizard(inconsistentProjects);
            }

            return 0;
        }

        /// <summary>
        /// Shows the wizard modally, so the build waits until the user closes it; the process
        /// object receives the whole inconsistency map.
        /// </summary>
        private void ShowProjectDependenciesWizard(Dictionary<EnvDTE.Project, List<DependencySpec>> inconsistentProjects)
        {
            var window = new VsWizardWindow(new FixPackageDependencyProcess(
                this.nuGetService, this.optionsService, inconsistentProjects))
                         {
                             Title = "Add PostSharp package to projects"
                         };

            window.ShowModal();
        }

        #region IVsUpdateSolutionEvents Members

        /// <summary>
        /// Required by the interface. Nothing is done after a build, and 0 is returned.
        /// </summary>
        int IVsUpdateSolutionEvents.UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
        {
            return 0;
        }

        #endregion

        #region IVsUpdateSolutionEvents Members

        /// <summary>
        /// No action on update start; returning 0 without touching pfCancelUpdate lets the build
        /// continue.
        /// </summary>
        int IVsUpdateSolutionEvents.UpdateSolution_StartUpdate(ref int pfCancelUpdate)
        {
            return 0;
        }

        #endregion

        #region IVsUpdateSolutionEvents Members

        /// <summary>
        /// Cancelling a build needs no cleanup here.
        /// </summary>
        int IVsUpdateSolutionEvents.UpdateSolution_Cancel()
        {
            return 0;
        }

        #endregion

        #region IVsUpdateSolutionEvents Members

        /// <summary>
        /// Configuration changes do not affect the dependency check.
        /// </summary>
        int IVsUpdateSolutionEvents.OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
        {
            return 0;
        }

        #endregion
    }
}
