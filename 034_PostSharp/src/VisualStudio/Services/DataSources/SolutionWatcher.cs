/*
 * Keeps a model of the open solution in step with Visual Studio by turning project, build and
 * dirty-file events into refresh requests on a quiet-period timer, so bursts of events collapse
 * into one refresh. A build pauses that timer through a cookie taken at build begin and released
 * at build done, which then forces an immediate refresh. After the project list is known, shared
 * projects are linked to the ordinary projects that import their shared items. Disposal releases
 * the event subscriptions, the timer and each project target's watcher.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.Internal.VisualStudio.PlatformUI;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.View;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal sealed partial class SolutionWatcher : AsyncInitializedObject, IThreadAffineService, IAsyncAutoStartService,
        IVsSolutionEvents2, IVsSolutionLoadEvents, IVsUpdateSolutionEvents4
    {
        #region Fields

        /// <summary>
        /// Hierarchy property read at the project root; its value is a '|'-separated list of
        /// shared-items import paths.
        /// </summary>
        private const int SharedItemsImportFullPathsPropertyId = -2145;

        [Reference]
        private BuildEvents buildEvents;

        [Reference]
        private SolutionEvents solutionEvents;

        [Reference]
        private SolutionParserActor solutionParserActor;

        /// <summary>
        /// Taken in OnBuildBegin and disposed in OnBuildDone, so the quiet-period timer stays
        /// paused for the whole build.
        /// </summary>
        private QuietPeriodTimer.PauseCookie buildPendingCookie;

        private QuietPeriodTimer.PauseCookie projectBatchLoadPendingCookie;

        private QuietPeriodTimer.PauseCookie solutionBackgroundLoadPendingCookie;

        private QuietPeriodTimer.PauseCookie solutionUpdatePendingCookie;

        private QuietPeriodTimer.PauseCookie activeProjectCfgChangeBatchPendingCookie;

        private bool hasSolution;

        private bool isRefreshing;

        private bool isSyncingProjectList;

        #endregion

        #region Properties

        [Reference]
        private VisualStudioWorkspace workspace { get; set; }

        [Reference]
        private IAdvancedOptions advancedOptions { get; set; }

        [Reference]
        private ILanguageService languageService { get; set; }

        [Reference]
        private IVsSolution vsSolution { get; set; }

        [Reference]
        private IVsSolutionBuildManager5 solutionBuildManager { get; set; }

        [Reference]
        private IWorkspacePublishingService publishingService { get; set; }

        [Reference]
        private DTE2 dte { get; set; }

        /// <summary>
        /// True while any source of pending work remains. For example, during a build the paused
        /// timer alone makes this true, even when no refresh has been requested.
        /// </summary>
        public bool IsRefreshing
            => !this.isInitialized ||
               this.isRefreshNeeded ||
               !this.isRefreshQueueEmpty ||
               this.quietPeriodTimer.IsPaused ||
               this.changedEventTimer.IsPending;

        public string RefreshingReason { get; }

        #endregion

        #region DTE Events

        /// <summary>
        /// Renames, removals and additions only trace and request a debounced refresh; the project
        /// list is rebuilt by the refresh, not here.
        /// </summary>
        private void OnProjectRenamed(Project project, string oldname)
        {
            TraceUtility.TraceInformation(
                $"Project renamed: {oldname} -> {project.GetNameSafe() ?? "null"}."
            );

            this.Refresh();
        }

        private void OnProjectRemoved(Project project)
        {
            TraceUtility.TraceInformation( "Project removed.");
            this.Refresh();
        }

        private void OnProjectAdded(Project project)
        {
            TraceUtility.TraceInformation(
                $"Project added: {project.GetUniqueNameSafe() ?? "null"}, kind: {this.languageService.FormatProjectKind(project)}.");

            this.Refresh();
        }

        /// <summary>
        /// Disposing the cookie resumes the timer, and passing true forces the refresh at once
        /// instead of waiting out another quiet period.
        /// </summary>
        private void OnBuildDone(vsBuildScope scope, vsBuildAction action)
        {
            TraceUtility.TraceInformation($"Build done: scope={scope}, action={action}");
            this.buildPendingCookie.Dispose();
            this.Refresh( true );
        }

        private void OnBuildBegin(vsBuildScope scope, vsBuildAction action)
        {
            TraceUtility.TraceInformation($"Build begin: scope={scope}, action={action}");
            this.buildPendingCookie = this.quietPeriodTimer.Pause();
        }

        #endregion

        #region Timer Management

        /// <summary>
        /// The flag is always set, but the timer is touched only after initialization; before that,
        /// the request is recorded in isRefreshNeeded alone. ForceNow runs without waiting, while
        /// Restart pushes the quiet period back so that repeated calls coalesce.
        /// </summary>
        public void Refresh(bool now = false)
        {
            this.isRefreshNeeded = true;

            if ( now && this.isInitialized )
            {
                this.quietPeriodTimer.ForceNow();
            }
            else if (this.isInitialized)
            {
                this.quietPeriodTimer.Restart();
            }
        }

        /// <summary>
        /// Works in two passes: the first records each shared project's single import and, for
        /// non-shared projects, which projects import each path; the second assigns those importers
        /// to the shared projects. Example: shared S imports A; C1 imports A|B; C2 imports A; so
        /// S.ImportingProjects becomes [C1, C2].
        /// </summary>
        private void SynchronizeSharedProjects()
        {
            Dictionary<PsSharedItemsImportId, List<PsProjectInfo>> importsedBys =
                new Dictionary<PsSharedItemsImportId, List<PsProjectInfo>>();

            List<(PsProjectInfo Project, PsSharedItemsImportId Import)> mostLikely = new List<(PsProjectInfo Project, PsSharedItemsImportId Import)>();

            foreach ( PsProjectInfo project in this.Solution.Projects )
            {
                // Projects that do not expose the property are skipped entirely.
                if ( HierarchyUtilities.TryGetHierarchyProperty<string>(
                       project.VsHierarchy, VSConstants.VSITEMID_ROOT, SharedItemsImportFullPathsPropertyId, out string imports ) )
                {
                    string[] sharedImports = imports.Split('|');

                    if ( sharedImports.Length == 0 )
                    {
                        continue;
                    }

                    PsSharedItemsImportId[] currentImports = sharedImports.Select( p => new PsSharedItemsImportId(p) )
                        .ToArray();

                    if ( project.IsShared )
                    {
                        // A shared project with zero or several imports cannot be matched
                        // unambiguously, so it is only traced and receives no importing projects.
                        if ( currentImports.Length != 1 )
                        {
                            Trace.TraceWarning(
                                $"Shared project '{project.Name}' has {currentImports.Length} shared imports instead of 1. These are: '{string.Join( "', '", currentImports )}'" );
                        }
                        else
                        {
                            mostLikely.Add( (project, currentImports.Single()) );
                        }
                    }
                    else
                    {
                        // The same project may appear under several import keys, one per path it
                        // imports.
                        foreach ( PsSharedItemsImportId import in currentImports )
                        {
                            if ( !importsedBys.TryGetValue(import, out List<PsProjectInfo> importedBy) )
                            {
                                importedBy = new List<PsProjectInfo>();
                                importsedBys.Add( import, importedBy );
                            }

                            importedBy.Add( project );
                        }
                    }
                }
            }

            foreach ( (PsProjectInfo project, PsSharedItemsImportId import) in mostLikely )
            {
                // A shared project whose import no project uses keeps whatever ImportingProjects
                // value it already had.
                if ( importsedBys.TryGetValue( import, out List<PsProjectInfo> importedBy ) )
                {
                    project.ImportingProjects = importedBy.ToImmutableArray();
                }
            }
        }

        #endregion

        #region File Watcher Management

        /// <summary>
        /// Raised when a watched project file changes; it goes through the same debounced refresh
        /// as the DTE events.
        /// </summary>
        private void OnProjectDirty( object sender, EventArgs e )
        {
            this.Refresh();
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Null-conditional calls let disposal run even if initialization never created these
        /// objects.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.adviseSolutionEventsCookie?.Dispose();
            this.adviseUpdateSolutionEventsCookie?.Dispose();
            this.quietPeriodTimer?.Dispose();

            if (this.Solution != null)
            {
                foreach (var projectTarget in this.Solution.ProjectTargets)
                {
                    projectTarget.Watcher?.Dispose();
                }

                // Clearing after disposing the watchers keeps disposed watchers out of the
                // solution model.
                this.Solution.ProjectTargets.Clear();
            }
        }

        #endregion
    }
}
