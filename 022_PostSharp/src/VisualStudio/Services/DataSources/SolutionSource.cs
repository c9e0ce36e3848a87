/*
 * Keeps an in-memory model of the open solution's projects and per-framework targets in step with
 * the project maps, and reports when that model is being rebuilt. Solution events, project-map
 * changes and dirty symbol-file watchers all call Refresh, which marks a refresh as needed and
 * restarts or forces quietPeriodTimer. Its tick runs RefreshAndProfileAsync, which resynchronizes
 * projects and targets and schedules symbol-file loads on projectSymbolParserActor. When the
 * actor's queue drains, changedEventTimer waits out another quiet period and then tells
 * PublishingService the solution was updated, unless a refresh is still pending. StartServiceAsync
 * must run first, because the timers and the solution object only exist after it.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Caching;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Caching.Implementation;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.View;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static PostSharp.Settings.ProfileAttribute;
using static PostSharp.Settings.TraceUtility;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.DataSources
{
    /// <summary>
    /// Shared refresh state lives in the flags below, and the status properties are derived from
    /// them rather than stored.
    /// </summary>
    [NotifyPropertyChanged]
    [Synchronized]
    internal sealed class SolutionSource : AsyncInitializedObject, IAsyncAutoStartService, IProjectMapChangedEventsListener,
        ISolutionSourceIncomingEventsListener
    {
        /// <summary>
        /// Created from the DTE solution in StartServiceAsync and null until then, which Dispose
        /// allows for.
        /// </summary>
        private PsSolutionInfo solution;
        /// <summary>
        /// Debounces refreshes: each Refresh restarts it, so a burst of changes produces a single
        /// tick once the configured delay passes without a new change.
        /// </summary>
        [Child] private QuietPeriodTimer quietPeriodTimer;
        /// <summary>
        /// Maps each external pause cookie to the timer pause it took, so a cookie pauses the timer
        /// at most once and OnSolutionChanged can release exactly that pause.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)] AdvisableDictionary<SolutionRefreshPauseCookie, QuietPeriodTimer.PauseCookie> quietPeriodTimerPauseCookies;
        /// <summary>
        /// Debounces the "solution updated" notification after the parser queue drains; it is
        /// created with the same delay as quietPeriodTimer.
        /// </summary>
        [Child] private QuietPeriodTimer changedEventTimer;
        /// <summary>
        /// Receives symbol loads and unloads; its queue state feeds isRefreshQueueEmpty and its
        /// QueueEmpty event drives changedEventTimer.
        /// </summary>
        private readonly ProjectSymbolParserActor projectSymbolParserActor;
        /// <summary>
        /// Set only at the end of StartServiceAsync, after both timers exist; until then Refresh
        /// just records that a refresh is needed.
        /// </summary>
        private bool isInitialized;
        /// <summary>
        /// Set by every Refresh call and cleared only when RefreshImplAsync gets through a full
        /// pass.
        /// </summary>
        private bool isRefreshNeeded;
        /// <summary>
        /// Starts false, so IsRefreshing stays true until the first refresh or queue-empty event
        /// shows the parser actor has no work.
        /// </summary>
        private bool isRefreshQueueEmpty;
        /// <summary>
        /// Guards against overlapping RefreshAndProfileAsync runs. It is separate from the public
        /// IsRefreshing status.
        /// </summary>
        private bool isRefreshing;

        [IgnoreAutoChangeNotification] private DTE2 Dte { get; set; }
        [IgnoreAutoChangeNotification] private IProjectMapSource Maps { get; set; }
        [IgnoreAutoChangeNotification] private IWorkspaceEventListener PublishingService { get; set; }
        [IgnoreAutoChangeNotification] private IAdvancedOptions AdvancedOptions { get; set; }

        /// <summary>
        /// True while any refresh work is outstanding. For example, right after Refresh() runs,
        /// isRefreshNeeded keeps this true until RefreshImplAsync completes. It can then stay true
        /// while the actor queue is non-empty or changedEventTimer is pending. Because the
        /// isInitialized test comes first, the timers, which are null before StartServiceAsync, are
        /// not read until they exist.
        /// </summary>
        public bool IsRefreshing
        {
            get
            {
                if ( !this.isInitialized ||
                   this.isRefreshNeeded ||
                   !this.isRefreshQueueEmpty ||
                   this.quietPeriodTimer.IsPaused || this.changedEventTimer.IsPending )
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks the conditions in priority order and reports only the first that applies, so an
        /// uninitialized service reports initialization even if a refresh is also needed; null
        /// means no reason applies.
        /// </summary>
        public string RefreshingReason
        {
            get
            {
                if ( !this.isInitialized )
                {
                    return "Initialization in progress.";
                }
                else if ( this.isRefreshNeeded )
                {
                    return "Project data need to be refreshed.";
                }
                else if ( !this.isRefreshQueueEmpty && this.quietPeriodTimer.IsPaused )
                {
                    return "Project data is being refreshed.";
                }
                else if ( this.changedEventTimer.IsPending )
                {
                    return "Waiting to see if more changes come.";
                }
                else
                {
                    return null;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The order matters: the solution must exist before PublishingService and the timers use
        /// it, and isInitialized is set only after the timers and handlers are in place. The final
        /// Refresh then picks up any changes recorded while initialization was still running.
        /// </summary>
        async Task IAsyncAutoStartService.StartServiceAsync( CancellationToken cancellationToken )
        {
            TraceInformation( "Initializing the {0}.", nameof( SolutionSource ) );

            await this.WhenInitializedAsync( cancellationToken );

            // Wraps the current DTE solution; this object is kept across close and reopen and is
            // reset rather than replaced.
            this.solution = new PsSolutionInfo( this.Dte.Solution );

            // Register the new workspace service.
            this.PublishingService.OnWorkspaceInitialized( this.solution );

            // These objects must be built on the main thread.
            this.quietPeriodTimer = new QuietPeriodTimer( TimeSpan.FromSeconds( this.AdvancedOptions.DelayAfterSymbolFileChanged ) );
            // Both timers start with the same delay, taken from DelayAfterSymbolFileChanged in
            // seconds.
            this.quietPeriodTimer.Tick += this.OnTimerTick;
            this.changedEventTimer = new QuietPeriodTimer( TimeSpan.FromSeconds( this.AdvancedOptions.DelayAfterSymbolFileChanged ) );
            this.changedEventTimer.Tick += this.OnChangedDelayed;
            // Only the refresh timer's delay follows later option changes; see OnOptionsChanged.
            this.AdvancedOptions.Changed += this.OnOptionsChanged;
            this.projectSymbolParserActor.QueueEmpty += this.OnActorQueueEmpty;

            // Only from here do Refresh and IsRefreshing read the timers, so this must follow
            // their creation.
            this.isInitialized = true;

            // Refresh once all the objects are available.
            this.Refresh();
        }

        /// <summary>
        /// The map argument is not used: any map change schedules a full debounced
        /// resynchronization.
        /// </summary>
        void IProjectMapChangedEventsListener.OnProjectMapChanged( ProjectMap map )
        {
            this.Refresh();
        }

        /// <summary>
        /// Subscribed to each target watcher's Dirty event in DetectNewProjectAsync and
        /// unsubscribed in RemoveProjectTarget.
        /// </summary>
        private void OnProjectDirty( object sender, EventArgs e )
        {
            this.Refresh();
        }

        /// <summary>
        /// The returned ValueTask is not awaited; the isRefreshing guard inside keeps overlapping
        /// ticks from running two refreshes at once.
        /// </summary>
        private void OnTimerTick( object sender, EventArgs args )
        {
            this.RefreshAndProfileAsync();
        }

        /// <summary>
        /// Updates only quietPeriodTimer; changedEventTimer keeps the delay it was created with.
        /// </summary>
        private void OnOptionsChanged( object sender, EventArgs e )
        {
            this.quietPeriodTimer.Delay = TimeSpan.FromSeconds( this.AdvancedOptions.DelayAfterSymbolFileChanged );
        }

        /// <summary>
        /// If refresh work is still outstanding, the notification is dropped here; a later
        /// queue-empty event restarts changedEventTimer and gives it another chance.
        /// </summary>
        private void OnChangedDelayed( object sender, EventArgs e )
        {
            if ( !this.IsRefreshing )
            {
#pragma warning disable VSTHRD011
                this.PublishingService.OnSolutionUpdated();
#pragma warning restore VSTHRD011
            }
        }

        /// <summary>
        /// The queue state is checked again, so a queue that was refilled before this handler ran
        /// does not set the flag.
        /// </summary>
        private void OnActorQueueEmpty( object sender, EventArgs e )
        {
            if ( this.projectSymbolParserActor.IsQueueEmpty )
            {
                this.isRefreshQueueEmpty = true;
                TraceInformation( "Actor queue empty: UI refresh required." );
                // Restarting the timer means several queue-empty events close together produce a
                // single OnSolutionUpdated call after the delay.
                this.changedEventTimer.Restart();
            }
        }

        /// <summary>
        /// Raises PropertyChanged and, for the two status properties, pushes the recomputed status
        /// to PublishingService so it sees the flag and its reason together.
        /// </summary>
        private void OnPropertyChanged( string propertyName )
        {
            this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );

            if ( propertyName == nameof(this.IsRefreshing) || propertyName == nameof(this.RefreshingReason) )
            {
                this.PublishingService.SetRefreshing( this.IsRefreshing, this.RefreshingReason );
            }
        }

        /// <summary>
        /// When reset is true, the existing model is cleared first, so every project is rebuilt by
        /// the following synchronization.
        /// </summary>
        void ISolutionSourceIncomingEventsListener.OnSolutionOpened(bool reset)
        {
            if (reset)
                this.solution.Reset();

            // It's necessary to call OnSolutionOpening() here,
            // because when reopening a solution after reopening the Visual Studio environment
            // the build system would get stuck with the refreshing indicator active forever.
            this.PublishingService.OnSolutionOpening();

            // ForceNow skips the quiet period so the reopened solution is loaded without waiting
            // for the debounce delay.
            this.Refresh( true );   // true for immediate action
        }

        /// <summary>
        /// A duplicate notification for a cookie already holding a pause is ignored, so each cookie
        /// takes at most one pause.
        /// </summary>
        void ISolutionSourceIncomingEventsListener.OnSolutionChanging(SolutionRefreshPauseCookie solutionRefreshPauseCookie)
        {
            if (this.quietPeriodTimerPauseCookies.ContainsKey(solutionRefreshPauseCookie))
                return;

            // Holding this pause stops the refresh timer from ticking while the solution is being
            // changed.
            var cookie = quietPeriodTimer.Pause();
            this.quietPeriodTimerPauseCookies.Add(solutionRefreshPauseCookie, cookie);
        }

        /// <summary>
        /// If this cookie had paused the timer, releasing the pause is all that happens and
        /// solutionRefreshMode is not consulted; otherwise the mode decides how soon to refresh.
        /// </summary>
        void ISolutionSourceIncomingEventsListener.OnSolutionChanged(SolutionRefreshPauseCookie solutionRefreshPauseCookie, SolutionRefreshMode solutionRefreshMode)
        {
            if (this.quietPeriodTimerPauseCookies.TryGetValue(solutionRefreshPauseCookie, out var quietPeriodTimerPauseCookie))
            {
                quietPeriodTimerPauseCookie.Dispose();
                this.quietPeriodTimerPauseCookies.Remove(solutionRefreshPauseCookie);
                return;
            }

            switch (solutionRefreshMode)
            {
                // Immediate forces the refresh timer instead of waiting for the quiet period.
                case SolutionRefreshMode.Immediate:
                    this.Refresh(true);
                    break;

                case SolutionRefreshMode.Delayed:
                    this.Refresh();
                    break;

                // PendingOnly requests no new refresh; one that is already scheduled still runs.
                case SolutionRefreshMode.PendingOnly:
                    break;

                // Any other enum value is rejected, so a newly added mode has to be handled here.
                default:
                    throw new ArgumentOutOfRangeException(nameof(solutionRefreshMode), solutionRefreshMode, "Unknown solution refresh mode.");
            }
        }

        /// <summary>
        /// Tears the model down to an empty solution, then schedules a refresh and publishes the
        /// update so listeners see the empty state.
        /// </summary>
        void ISolutionSourceIncomingEventsListener.OnSolutionClosed()
        {
            // Dispose of all the watchers.
            foreach ( PsProjectTargetInfo target in this.solution.ProjectTargets )
            {
                // Each watcher is disposed before the model is reset, while the targets are still
                // reachable through solution.ProjectTargets.
                target.Watcher?.Dispose();
            }

            // Delete the old object.
            this.Maps.Reset();
            this.solution.Reset();
            // Drops cached values attached to the solution object, since the same instance is
            // reused after Reset.
            CachingServices.Invalidation.Invalidate( this.solution );

            // Marks a refresh as needed so the next tick synchronizes against the reset maps.
            this.Refresh();
            this.PublishingService.OnSolutionUpdated();

#pragma warning disable VSTHRD105 // Avoid method overloads that assume TaskScheduler.Current
            // The returned task is not awaited, so clearing the name table runs on without holding
            // up the close.
            this.projectSymbolParserActor.ClearNameTableAsync();
#pragma warning restore VSTHRD105 // Avoid method overloads that assume TaskScheduler.Current
        }

        /// <summary>
        /// Always records the need first, so a call made before initialization is not lost;
        /// StartServiceAsync calls this again once the timers exist. With now set to false, ten
        /// calls within the delay restart the timer ten times and cause one tick.
        /// </summary>
        private void Refresh( bool now = false )
        {
            this.isRefreshNeeded = true;

            if ( !this.isInitialized )
            {
                return;
            }
            else if ( now )
            {
                this.quietPeriodTimer.ForceNow();
            }
            else
            {
                this.quietPeriodTimer.Restart();
            }
        }

        /// <summary>
        /// Wraps RefreshImplAsync with a reentrancy guard and a trace of the collected profiling
        /// data.
        /// </summary>
        private async ValueTask RefreshAndProfileAsync()
        {
            if ( this.isRefreshing )
            {
                // A tick that arrives during a refresh is dropped here; isRefreshNeeded stays set,
                // so a later Refresh still causes a new pass.
                TraceInformation( "RefreshAndProfileAsync: Solution refresh attempted while another refresh is still in progress." );
                return;
            }

            this.isRefreshing = true;

            try
            {
                await this.RefreshImplAsync();

                TraceInformation(
                    "Performance data after solution refresh:\n" + CollectedData );
                // Clearing the data means each trace covers one refresh; this is skipped if
                // RefreshImplAsync throws.
                CollectedData.Clear();
            }
            finally
            {
                // Reset in finally so one failed refresh does not block every later tick.
                this.isRefreshing = false;
            }
        }

        /// <summary>
        /// Does the actual refresh work: synchronizes the project list, updates symbol paths and
        /// schedules symbol loads, all while the refresh timer is paused.
        /// </summary>
        private async ValueTask RefreshImplAsync()
        {
            try
            {
                // A tick can come before initialization finishes or after a refresh has already
                // handled all changes; both cases leave the state as it is.
                if ( !this.isInitialized )
                {
                    TraceInformation( "RefreshImpl: not fully initialized." );
                    return;
                }

                if ( !this.isRefreshNeeded )
                {
                    TraceInformation( "RefreshImpl: not needed." );
                    return;
                }

                TraceInformation( "RefreshImplAsync: Start." );

                // Pause the timer until we know whether we need to refresh the data.
                // If we don't unpause the timer, we don't have to refresh the data so quickly again, which
                // is important because this function can trigger other functions (such as RefreshProjectMapAsync)
                // that themselves cause this function to be called again. By making sure we wait to see
                // if new changes come, we only need to refresh once rather than repeatedly.
                using ( this.quietPeriodTimer.Pause() )
                {
                    // The project list is synchronized first, so the loops below cover the current
                    // set of targets.
                    await this.SynchronizeProjectListAsync();

                    // Update the symbol path on all watchers.
                    foreach ( PsProjectTargetInfo projectTarget in this.solution.ProjectTargets )
                    {
                        // Symbol paths are updated on every watcher before any load is scheduled,
                        // so loads use the new paths.
                        projectTarget.Watcher.RefreshSymbolPaths();
                    }

                    // Load all PostSharp symbol files.
                    foreach (PsProjectTargetInfo projectTarget in this.solution.ProjectTargets)
                    {
                        // Errors are handled per target, so one unreadable symbol file does not
                        // stop the remaining targets from loading.
                        try
                        {
                            await projectTarget.Watcher.ScheduleLoadAsync();
                        }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                        {
                            TraceError("RefreshImplAsync: Error loading PostSharp symbol file: {0}", e.Message);
                        }
                    }
                } // implicit quietPeriodTimer.Unpause()

                TraceInformation( "RefreshImplAsync: done." );

                // Reached only after a full pass; an exception leaves the flag set, so
                // IsRefreshing stays true and the next tick tries again.
                this.isRefreshNeeded = false;
                // Snapshots the actor queue, so IsRefreshing stays true while scheduled loads are
                // still being parsed.
                this.isRefreshQueueEmpty = this.projectSymbolParserActor.IsQueueEmpty;
            }
            catch ( ObjectDisposedException e )
            {
                // Treated as a shutdown race and only traced; isRefreshNeeded stays set.
                TraceInformation( "RefreshImplAsync: {0}.", e );
            }
        }

        /// <summary>
        /// Brings solution.Projects and solution.ProjectTargets in line with the current project
        /// maps. Existing projects whose metadata changed are removed and rebuilt, missing targets
        /// are created, and anything not seen in this pass is removed at the end.
        /// </summary>
        private async Task SynchronizeProjectListAsync()
        {
            TraceInformation( "Synchronizing project list." );
            int changesCount = 0;

            try
            {
                // Ids of projects kept in this pass; anything not added here is removed in the
                // cleanup below.
                var solutionProjects = new HashSet<PsProjectId>();

                IEnumerable<ProjectMap> projectMaps = this.Maps.GetAll();

                // Ids of targets kept in this pass; a target is added only when it already exists
                // or was created successfully.
                var projectTargetsInSolution = new HashSet<PsProjectTargetId>();
              
                foreach ( ProjectMap projectMap in projectMaps )
                {
                    // An incomplete map is skipped, so its existing project is not recorded and
                    // gets removed in the cleanup pass.
                    if ( projectMap.DteProjectInfo == null || projectMap.RoslynProjects.Count == 0 )
                    {
                        TraceInformation( "Project map for project '{0}' is incomplete.", projectMap.DteProjectInfo?.Name ?? projectMap.RoslynProjects.FirstOrDefault().Value?.Name ?? "<unknown>" );
                        continue;
                    }

                    bool metadataChanged;
                    // A null result means the project is new and is created below.
                    PsProjectInfo projectInfo = this.solution.Projects[projectMap.DteProjectInfo];

                    if ( projectInfo != null )
                    {
                        // The project is treated as changed if its path differs ignoring case, its
                        // DTE project object differs, or the file's write time no longer matches
                        // the one recorded.
                        metadataChanged = string.Compare( projectInfo.FilePath, projectMap.Path, StringComparison.OrdinalIgnoreCase ) != 0
                                          || projectInfo.DteProject != projectMap.DteProjectInfo.DteProject
                                          || File.GetLastWriteTime( projectInfo.FilePath ) != projectInfo.FileTime;


                        if ( !metadataChanged )
                        {
                            // Next, compare Roslyn targets.
                            if ( projectInfo.Targets.Count != projectMap.RoslynProjects.Count )
                            {
                                metadataChanged = true;
                            }
                            else
                            {
                                foreach ( PsProjectTargetInfo target in projectInfo.Targets )
                                {
                                    // Each existing target's Roslyn project must still be present
                                    // under the same id and compare equal to the stored one.
                                    if ( !projectMap.RoslynProjects.TryGetValue(
                                             target.RoslynProject.Id,
                                             out Microsoft.CodeAnalysis.Project roslynProject )
                                         || roslynProject != target.RoslynProject )
                                    {
                                        metadataChanged = true;
                                        break;
                                    }
                                }
                            }
                        }


                        // If a refresh is needed, remove the old garbage.
                        if ( metadataChanged )
                        {
                            // The changed project and its targets are dropped; setting projectInfo
                            // to null below makes the next block rebuild it from scratch.
                            foreach ( PsProjectTargetInfo removedTarget in projectInfo.Targets )
                            {
                                this.RemoveProjectTarget( removedTarget );
                            }

                            this.RemoveProject( projectInfo );

                            projectInfo = null;
                        }
                    }

                    if ( projectInfo == null )
                    {

                        // We have to create a new project instance.
                        // It's sufficient to create it from the first target.
                        Microsoft.CodeAnalysis.Project roslynMainProject = projectMap.RoslynProjects.Values.First();
                        // The last argument is true only when the map holds exactly one Roslyn
                        // project.
                        projectInfo = await PsProjectInfo.CreateAsync( projectMap.DteProjectInfo, roslynMainProject, this.solution, projectMap.RoslynProjects.Count == 1 );
                        // A null result means no project was created; the map is skipped and
                        // nothing for it is recorded.
                        if ( projectInfo == null )
                        {
                            // The project has been discontinued: we shouldn't go forward.
                            continue;
                        }

                        // Caches are invalidated after the project is added, so cached values for
                        // it are computed again on the next read.
                        this.solution.Projects.Add( projectInfo );

                        // Invalidate all caching values attached to the project (including all targets).
                        await CachingServices.Invalidation.InvalidateAsync( projectInfo );
                    }

                    // Recorded even if none of its targets can be created below, so the project
                    // itself is kept.
                    solutionProjects.Add( projectInfo.Id );

                    // A multi-targeting project gets one target per Roslyn project, keyed by its
                    // target framework.
                    if ( projectInfo.IsMultiTargeting )
                    {
                        // Multi-targeting project.
                        IEnumerable<Microsoft.CodeAnalysis.Project> roslynProjects = projectMap.RoslynProjects.Values.ToImmutableArray();
                        foreach ( Microsoft.CodeAnalysis.Project roslynProject in roslynProjects )
                        {
                            // Get the PostSharp project framework
                            string targetFramework = roslynProject.GetTargetFramework();
                            // A target whose framework cannot be found is not recorded, so an
                            // older target with that id would be removed in the cleanup.
                            if ( targetFramework == null )
                            {
                                TraceError( "Cannot determine target framework for project \"{0}\"", roslynProject.Name );
                                continue;
                            }

                            await ProcessProjectTargetAsync( roslynProject, targetFramework );
                        }
                    }
                    else
                    {
                        // Single-target project.
                        if ( projectMap.RoslynProjects.Count != 1 )
                        {
                            TraceError( "Project {0} should have exactly one target, but has {1}.", projectInfo.Name, projectMap.RoslynProjects.Count );
                        }
                        else
                        {
                            await ProcessProjectTargetAsync( projectMap.RoslynProjects.Single().Value );
                        }
                    }

                    // This ends the loop iteration; the local function below is only a helper for
                    // the calls above.
                    continue;

                    // The target id is the project id plus the framework, with null for
                    // single-target projects. Only unknown ids are created and counted; a failed
                    // creation returns before recording the id.
                    async Task ProcessProjectTargetAsync( Microsoft.CodeAnalysis.Project roslynProjectCapture, string targetFramework = null )
                    {
                        var projectTargetId = new PsProjectTargetId( projectInfo.Id, targetFramework );

                        if ( !this.solution.ProjectTargets.Contains( projectTargetId ) )
                        {
                            changesCount++;

                            if ( !await this.DetectNewProjectAsync( projectInfo, roslynProjectCapture, targetFramework ) )
                            {
                                return;
                            }
                        }

                        projectTargetsInSolution.Add( projectTargetId );
                    }
                }

                // Remove garbage projects.
                {
                    // Targets no longer in the maps are removed first, then projects that were not
                    // seen in this pass.
                    foreach ( var devenvTreeTargetInfo in this.solution.ProjectTargets )
                    {
                        if ( !projectTargetsInSolution.Contains( devenvTreeTargetInfo.Id ) )
                        {
                            changesCount++;
                            this.RemoveProjectTarget( devenvTreeTargetInfo );
                        }
                    }

                    foreach ( PsProjectInfo psProjectInfo in this.solution.Projects )
                    {
                        if ( !solutionProjects.Contains( psProjectInfo.Id ) )
                        {
                            this.RemoveProject( psProjectInfo );
                        }
                    }
                }
            }
            finally
            {
                // Logged in finally, so the count is reported even when synchronization throws
                // partway through.
                TraceInformation( "Synchronizing project list: done. {0} change(s) done.", changesCount );
            }
        }

        /// <summary>
        /// Returns false, registering nothing, when no target could be created. Otherwise it
        /// resolves references, subscribes to the watcher and adds the target to all four indexes.
        /// </summary>
        private async ValueTask<bool> DetectNewProjectAsync( PsProjectInfo projectInfo, Microsoft.CodeAnalysis.Project roslynProject, string targetFramework = null )
        {
            TraceInformation( "Detected new project: {0}.", projectInfo?.Name ?? "null" );
            PsProjectTargetInfo projectTargetInfo = await PsProjectTargetInfo.CreateAsync( projectInfo, roslynProject, this.projectSymbolParserActor, targetFramework );
            if ( projectTargetInfo == null )
            {
                return false;
            }

            projectTargetInfo.ResolvedAssemblyReferences = new ProjectReferencesResolver( projectTargetInfo ).ResolveReferences();

            // Paired with the unsubscribe in RemoveProjectTarget, so removed watchers no longer
            // trigger refreshes.
            projectTargetInfo.Watcher.Dirty += this.OnProjectDirty;

            // The target goes into both the project's indexes and the solution's indexes;
            // RemoveProjectTarget removes it from the same four.
            projectInfo.Targets.Add( projectTargetInfo );
            projectInfo.TargetsByRoslinId.Add( projectTargetInfo );
            this.solution.ProjectTargets.Add( projectTargetInfo );
            this.solution.ProjectTargetsByRoslynId.Add( projectTargetInfo );

            return true;
        }

        /// <summary>
        /// Undoes DetectNewProjectAsync: detaches and disposes the watcher, unloads the target's
        /// symbols and removes it from all four indexes.
        /// </summary>
        private void RemoveProjectTarget(PsProjectTargetInfo projectTargetInfo)
        {
            TraceInformation("Removed project target: {0}.", projectTargetInfo.Name);

            projectTargetInfo.Watcher.Dirty -= this.OnProjectDirty;
            projectTargetInfo.Watcher.Dispose();

#pragma warning disable VSTHRD105 // Avoid method overloads that assume TaskScheduler.Current
            // The returned task is not awaited, so removal does not wait for the unload to finish.
            this.projectSymbolParserActor.UnloadAsync(projectTargetInfo);
#pragma warning restore VSTHRD105 // Avoid method overloads that assume TaskScheduler.Current

            projectTargetInfo.Project.Targets.Remove(projectTargetInfo);
            projectTargetInfo.Project.TargetsByRoslinId.Remove(projectTargetInfo);
            this.solution.ProjectTargets.Remove(projectTargetInfo);
            this.solution.ProjectTargetsByRoslynId.Remove(projectTargetInfo);
        }

        /// <summary>
        /// Removes every target of the project before dropping the project itself by id.
        /// </summary>
        private void RemoveProject( PsProjectInfo projectInfo )
        {
            foreach ( PsProjectTargetInfo target in projectInfo.Targets )
            {
                this.RemoveProjectTarget( target );
            }

            this.solution.Projects.RemoveKey( projectInfo.Id );
        }

        /// <summary>
        /// The solution is null if the service never started, which the check below allows for.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            this.quietPeriodTimer?.Dispose();

            if ( this.solution != null )
            {
                // Dispose of project target individually because they might need
                // additional cleanup when we remove them from the project.
                foreach (PsProjectTargetInfo target in this.solution.ProjectTargets)
                {
                    target.Watcher?.Dispose();
                }

                this.solution.Dispose();
            }
        }
    }
}
