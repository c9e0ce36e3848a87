/*
 * Refreshes the solution model. RefreshAndProfileAsync blocks a second refresh from starting while
 * one is running, and runs RefreshImplAsync. That method works only when initialized and when a
 * refresh is flagged. It pauses the quiet period timer, syncs the project list with the Visual
 * Studio hierarchy, and syncs shared projects. It then refreshes each target's symbol paths,
 * refreshes all assembly references in one call, and schedules each target's load.
 * SynchronizeProjectListAsync compares the hierarchy with the model: it adds targets not yet
 * known, and removes projects and targets that are no longer present.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Threading.Tasks;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.ResolvedAssemblyReferences;
using PostSharp.VisualStudio.Services.SymbolReferences;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.Utils.ProjectSystem;
using PostSharp.VisualStudio.View;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Host.Mef;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Services.DataSources
{
    // Watches solution and parses information about projects and source files within.

    internal sealed partial class SolutionWatcher : AsyncInitializedObject, IThreadAffineService,
        IAsyncAutoStartService
    {
        /// <summary>
        /// Both early returns leave isRefreshNeeded unchanged, so a later call can still perform
        /// the refresh.
        /// </summary>
        [Profile]
        private async ValueTask RefreshImplAsync()
        {
            try
            {
                if (!this.isInitialized)
                {
                    TraceUtility.TraceInformation("RefreshImpl: not fully initialized.");
                    return;
                }

                if (!this.isRefreshNeeded)
                {
                    TraceUtility.TraceInformation("RefreshImpl: not needed.");
                    return;
                }

                TraceUtility.TraceInformation("RefreshImplAsync: Start.");

                // The using block lifts the pause even when a step throws. The timer stays paused
                // for every step below.
                using (this.quietPeriodTimer.Pause())
                {
                    await this.SynchronizeProjectListAsync();
                    this.SynchronizeSharedProjects();

                    // Symbol paths are refreshed before the assembly references and the loads that
                    // come after.
                    foreach (var projectTarget in this.Solution.ProjectTargets)
                    {
                        projectTarget.Watcher.RefreshSymbolPaths();
                    }

                    // All targets go through one batch call instead of one call per target.
                    await ReferencesCache.RefreshAllAssemblyReferencesAsync(this.Solution.ProjectTargets);

                    foreach (var projectTarget in this.Solution.ProjectTargets)
                    {
                        // An I/O or access failure for one target is traced, and the loop moves on
                        // to the next target. Other exceptions leave the method.
                        try
                        {
                            await projectTarget.Watcher.ScheduleLoadAsync();
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            TraceUtility.TraceError($"RefreshImplAsync: Error loading PostSharp symbol file: {ex.Message}");
                        }
                    }
                }

                TraceUtility.TraceInformation("RefreshImplAsync: done.");
                // These flags are set only after every step succeeds. If an exception occurs,
                // isRefreshNeeded stays true. isRefreshQueueEmpty records the parser actor's queue
                // at this moment, and IsAvailableReason reads it.
                this.isRefreshNeeded = false;
                this.isRefreshQueueEmpty = this.solutionParserActor.IsQueueEmpty;
            }
            catch (ObjectDisposedException e)
            {
                // Disposal during a refresh ends the refresh quietly, without updating the flags.
                TraceUtility.TraceInformation("RefreshImplAsync: {e}.", e);
            }
        }

        private async ValueTask RefreshAndProfileAsync()
        {
            // A call made during a refresh is dropped, not queued, and nothing here retries it.
            if (this.isRefreshing)
            {
                TraceUtility.TraceInformation("RefreshAndProfileAsync: Solution refresh attempted while another refresh is still in progress.");
            }
            else
            {
                try
                {
                    this.isRefreshing = true;
                    var refreshTask = this.RefreshImplAsync();
                    await refreshTask;

                    // The profile data is dumped and then cleared after each successful refresh,
                    // so each trace covers one refresh. An exception skips both steps.
                    TraceUtility.TraceInformation($"Performance data after solution refresh:\n{ProfileAttribute.CollectedData}");
                    ProfileAttribute.CollectedData.Clear();
                }
                finally
                {
                    // The finally block clears the flag even on failure, so a failed refresh does
                    // not block later ones.
                    this.isRefreshing = false;
                }
            }
        }

        /// <summary>
        /// The two sets collect what the hierarchy contains now. Anything in the model that is
        /// missing from them is removed at the end.
        /// </summary>
        private async Task SynchronizeProjectListAsync()
        {
            var projectTargetsInSolution = new HashSet<PsProjectTargetId>();
            var projectIdsInSolution = new HashSet<PsProjectId>();

            var changesCount = 0;

            foreach (var projectVsHierarchy in this.vsSolution!.GetAllProjects())
            {
                var projectInfo = await this.LoadProjectInfoAsync(projectVsHierarchy);
                var projectId = projectInfo.Id;
                projectIdsInSolution.Add(projectId);

                // A target is keyed by the project id and the framework. A target is only added
                // when it is new, but it is marked present in every case, so the removal loop
                // keeps it.
                async Task RegisterTargetAsync( string targetFramework )
                {
                    var projectTargetId = new PsProjectTargetId(projectId, targetFramework);

                    // Check if the target is already in the solution.
                    if (this.Solution.ProjectTargets.Contains(projectTargetId))
                    {
                        // The target is already in the solution.
                    }
                    else
                    {
                        // Add the target.
                        changesCount++;

                        await AddProjectAsync(projectVsHierarchy, targetFramework, projectInfo);
                    }

                    // Mark the target as present in the solution.
                    projectTargetsInSolution.Add(projectTargetId);
                }

                // Add one target per target framework.
                if ( !projectInfo.IsMultiTargeting && !projectInfo.IsShared ) await RegisterTargetAsync( null );
                // A single-target project gets one target with a null framework. A shared project
                // gets none here. A multi-targeting project with the frameworks net472 and net6.0
                // gets two targets, (id, "net472") and (id, "net6.0").
                if ( projectInfo.IsMultiTargeting )
                    foreach ( var targetFramework in projectInfo.TargetFrameworks)
                    {
                        await RegisterTargetAsync( targetFramework );
                    }
            }

            // The new target is subscribed to Dirty, and is added both to its project's Targets
            // and to the solution's list. RemoveProjectTarget undoes each of these steps.
            async Task AddProjectAsync( IVsHierarchy projectVsHierarchy, string targetFramework, PsProjectInfo projectInfo )
            {
                TraceUtility.TraceInformation("Detected new project: {0}.", projectVsHierarchy.GetProjectName() ?? "null");

                var projectTargetInfo =
                    await PsProjectTargetInfo.CreateAsync(
                        projectInfo,
                        this.solutionParserActor,
                        this.workspace,
                        targetFramework);

                projectTargetInfo.Watcher.Dirty += this.OnProjectDirty;
                projectInfo.Targets.Add(projectTargetInfo);
                this.Solution.ProjectTargets.Add(projectTargetInfo);
            }

            // Only the project entry is removed here. Its targets were not registered during the
            // scan, so the loop over targets removes them.
            void RemoveProject( PsProjectInfo projectInfo )
            {
                // This project is not present in the solution. Dispose the watcher.
                projectInfo.Watcher.Dispose();
                this.Solution.Projects.RemoveKey(projectInfo.Id);
            }

            void RemoveProjectTarget( PsProjectTargetInfo projectTargetInfo )
            {
                // This project is not present in the solution. Dispose the watcher.
                TraceUtility.TraceInformation("Removed project target: {0}.", projectTargetInfo.Name);
                // Unsubscribing first keeps the disposed watcher from reaching OnProjectDirty. The
                // parser actor is also told to unload the target.
                projectTargetInfo.Watcher.Dirty -= this.OnProjectDirty;
                projectTargetInfo.Watcher.Dispose();
                this.solutionParserActor.Unload(projectTargetInfo);
                projectTargetInfo.Project.Targets.Remove(projectTargetInfo);
                this.Solution.ProjectTargets.Remove(projectTargetInfo);
            }

            // Terminate projects (but not targets) that are not in solution.
            foreach (var project in this.Solution.Projects.ToList())
                if (!projectIdsInSolution.Contains(project.Id))
                {
                    RemoveProject(project);
                }

            // Both loops go over ToList copies, because removing an item changes the collection
            // being walked.
            foreach (var projectTargetInfo in this.Solution.ProjectTargets.ToList())
            {
                // Check if the target is in the solution.
                if (!projectTargetsInSolution.Contains(projectTargetInfo.Id))
                {
                    RemoveProjectTarget(projectTargetInfo);
                }
            }
        }
    }
}
