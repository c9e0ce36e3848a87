/*
 * Keeps a set of per-project watchers in step with the projects of the open Visual Studio solution
 * and controls when their symbol files are reloaded. Solution, project, build and load events
 * either call Refresh, which restarts a quiet-period timer, or pause that timer with a cookie and
 * later release it or force it to fire at once. RefreshImpl then synchronizes the watcher
 * dictionary with the solution, updates each watcher's symbol path and schedules its load. An
 * isDirty flag is set by removals and by loads that report changes. It is checked when the actor
 * queue empties to decide whether SolutionInfo should raise its update.
 */
#pragma warning disable SA1657
namespace PostSharp.VisualStudio.Services.DataSources
{
    using System.ComponentModel.Composition;
    using EnvDTE;
    using EnvDTE80;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Patterns.Collections;
    using Patterns.Model;
    using Patterns.Threading;
    using PostSharp.VisualStudio.Model.Aspects;
    using PostSharp.VisualStudio.Model.Code;
    using PostSharp.VisualStudio.Services.Configuration;
    using PostSharp.VisualStudio.Services.Language;
    using PostSharp.VisualStudio.Utils;
    using PostSharp.VisualStudio.View;
    using Settings;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;

    /// <summary>
    /// Exported through MEF under both the IModelService and IPackageExtensionService contracts, so
    /// one instance serves consumers of either interface; the fields marked Import are filled in by
    /// the composition container.
    /// </summary>
    [Export(typeof(IModelService))]
    [Export(typeof(IPackageExtensionService))]
    [ThreadAffine]
    internal sealed class SolutionWatcher : IPackageExtensionService, IDisposable, IVsSolutionEvents, IVsSolutionEvents2, IModelService, IVsSolutionLoadEvents, IVsUpdateSolutionEvents
    {
        // http://msdn.microsoft.com/en-us/library/kw066h7t.aspx
        private const string solutionFolderProjectKind = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

        /// <summary>
        /// Holds back refresh work: Refresh restarts it, Pause hands out cookies that keep it
        /// paused until disposed, ForceNow skips the wait, and its Delay comes from the options.
        /// </summary>
        [Reference]
        private QuietPeriodTimer quietPeriodTimer;

        /// <summary>
        /// Keyed by assembly name with case-insensitive comparison, so "MyLib" and "mylib" map to
        /// the same watcher; two projects reporting the same assembly name share one entry.
        /// </summary>
        [Child]
        private AdvisableDictionary<string, ProjectWatcher> projectWatchers = new AdvisableDictionary<string, ProjectWatcher>( StringComparer.InvariantCultureIgnoreCase );

        [Reference]
        private SolutionInfo solutionInfo = new SolutionInfo();

        [Reference]
        [Import]
        private SVsServiceProvider serviceProvider;

        /// <summary>
        /// Set when a watcher is stopped, a project is removed or a scheduled load reports a
        /// change; OnChangesCompleted fires the SolutionInfo update and then clears it.
        /// </summary>
        private bool isDirty;

        [Reference]
        private BuildEvents buildEvents;

        [Reference]
        private SolutionEvents solutionEvents;

        [Reference]
        private IVsSolution solution;

        [Reference]
        private IVsSolutionBuildManager solutionBuildManager;

        private uint adviseSolutionEventsCookie;

        private uint adviseUpdateSolutionEventsCookie;

        [Import]
        [Reference]
        private IOptionsService optionsService;

        [Import]
        [Reference]
        private ILanguageAdapterFactory languageAdapterFactory;

        [Reference]
        private DTE2 dte;

        [Reference]
        private SolutionParserActor solutionParserActor;

        /// <summary>
        /// Taken when a build begins and disposed when it ends, so the timer stays paused during
        /// the build; the two cookies below do the same for a project batch load and for background
        /// solution load.
        /// </summary>
        private QuietPeriodTimer.PauseCookie buildPendingCookie;

        private QuietPeriodTimer.PauseCookie projectBatchLoadPendingCookie;

        private QuietPeriodTimer.PauseCookie solutionBackgroundLoadPendingCookie;

        /// <summary>
        /// The field is never reassigned; on solution open it is reset in place, so holders of this
        /// reference keep receiving its updates.
        /// </summary>
        public SolutionInfo Solution
        {
            get { return this.solutionInfo; }
        }

        /// <summary>
        /// A rename can change the assembly name a project is keyed by; resynchronizing then stops
        /// the watcher under the old key and creates one under the new key before Refresh schedules
        /// the reload.
        /// </summary>
        private void OnProjectRenamed( Project project, string oldname )
        {
            // Every handler in this class uses this pattern: the exception filter hands the
            // exception to ExceptionReporter, and the exception reaches the caller either way,
            // because a false filter lets it pass uncaught and a true one rethrows it.
            try
            {
                TraceUtility.TraceInformation( "Project renamed: {0} -> {1}.", oldname, project.GetNameSafe() ?? "null"  );
                this.SynchronizeProjectList();
                this.Refresh();
            }
            catch ( Exception ex ) when ( ExceptionReporter.ReportException( ex ) )
            {
                throw;
            }
        }

        /// <summary>
        /// Called when a project is removed from a solution.
        /// </summary>
        /// <param name="project"></param>
        private void OnProjectRemoved( Project project )
        {
            try
            {
                TraceUtility.TraceInformation("Project removed.");
                if ( !this.languageAdapterFactory.IsProjectSupported( project ) )
                {
                    return;
                }

                if ( !this.languageAdapterFactory.IsProjectSupported( project ) )
                {
                    return;
                }

                // Only an exact null is rejected here; an empty name simply finds no watcher
                // below.
                string assemblyName = project.GetAssemblyName();
                if ( assemblyName == null )
                {
                    TraceUtility.TraceWarning(
                        "Project {0} has null assembly name.",
                        project.GetUniqueNameSafe() ?? "null" );
                   
                    return;
                }

                ProjectWatcher projectWatcher;
                // A project that was never watched, for example one skipped as unsupported, leaves
                // nothing to stop and raises no event.
                if ( !this.projectWatchers.TryGetValue( assemblyName, out projectWatcher ) )
                {
                    return;
                }

                this.StopWatchProject( projectWatcher );
                // The event carries the Project object held by the watcher, not the argument
                // received from the event source.
                this.ProjectRemoved?.Invoke( this, new ProjectEventArgs( projectWatcher.Project ) );

                this.isDirty = true;
                // Refresh lets the next pass resynchronize the list and reschedule loads for the
                // remaining watchers.
                this.Refresh();
            }
            catch ( Exception ex ) when ( ExceptionReporter.ReportException( ex ) )
            {
                throw;
            }
        }

        private void OnProjectAdded( Project project )
        {
            try
            {
                TraceUtility.TraceInformation( "Project added: {0}, kind: {1}.", project.GetUniqueNameSafe() ?? "null",
                                               this.languageAdapterFactory.FormatProjectKind( project ) );
                if ( !this.languageAdapterFactory.IsProjectSupported( project ) )
                    return;

                // notify is true here, so each newly watched project raises ProjectAdded; a
                // solution folder is walked and each nested project is added and announced
                // separately.
                this.StartWatchProjectRecursive( project, true );
                this.Refresh();
            }
            catch ( Exception ex ) when ( ExceptionReporter.ReportException( ex ) )
            {
                throw;
            }
        }

        private void OnBuildDone( vsBuildScope scope, vsBuildAction action )
        {
            try
            {
                TraceUtility.TraceInformation( "Build done: scope={0}, action={1}", scope, action );
                // Releasing the cookie taken in OnBuildBegin and then forcing the timer starts the
                // refresh right after the build instead of after another quiet period.
                this.buildPendingCookie.Dispose();
                this.quietPeriodTimer.ForceNow();
            }
            catch ( Exception ex ) when ( ExceptionReporter.ReportException( ex ) )
            {
                throw;
            }
        }

        private void OnBuildBegin( vsBuildScope scope, vsBuildAction action )
        {
            try
            {
                TraceUtility.TraceInformation( "Build begin: scope={0}, action={1}", scope, action );
                // The cookie stays in this field until OnBuildDone disposes it; while it is held
                // the timer is paused.
                this.buildPendingCookie = this.quietPeriodTimer.Pause();
            }
            catch ( Exception ex ) when ( ExceptionReporter.ReportException( ex ) )
            {
                throw;
            }
        }

        /// <summary>
        /// Does no work itself; it only restarts the quiet-period timer, and nearly every event
        /// handler here goes through it.
        /// </summary>
        public void Refresh()
        {
            this.quietPeriodTimer.Restart();
        }

        [EventHandler]
        private void RefreshImpl( object sender, EventArgs args )
        {
            TraceUtility.TraceInformation( "Scheduling symbol refresh." );
            // The cookie is disposed when the method returns, so the timer stays paused for the
            // whole pass, including when an exception leaves it.
            using var _ = this.quietPeriodTimer.Pause();

            // Update list of projects.
            this.SynchronizeProjectList();

            foreach ( ProjectWatcher projectWatcher in this.projectWatchers.Values )
            {
                projectWatcher.UpdateSymbolPath();
            }

            // Reload symbol files.
            foreach ( ProjectWatcher projectInfo in this.projectWatchers.Values )
            {
                try
                {
                    // ScheduleLoad returns whether something changed; ORing keeps isDirty true
                    // once any project reports a change, e.g. false, true, false leaves it true.
                    this.isDirty |= projectInfo.ScheduleLoad();
                }
                catch ( Exception ex ) when ( ex is IOException || ex is UnauthorizedAccessException )
                {
                    TraceUtility.TraceError( "Error loading PostSharp symbol file: " + ex.Message );
                }
            }
        }

        /// <summary>
        /// Single-project entry used by OnProjectAdded: no name list is collected and the change
        /// count is discarded.
        /// </summary>
        private void StartWatchProjectRecursive( Project project, bool notify )
        {
            int changesCount = 0;
            this.StartWatchProjectRecursive( project, null, ref changesCount, notify );
        }

        private void StartWatchProjectRecursive( Project project, List<string> projectsInSolution, ref int changesCount, bool notify )
        {
            string projectKind = project.Kind;

            if ( solutionFolderProjectKind.Equals( projectKind, StringComparison.InvariantCultureIgnoreCase ) )
            {
                TraceUtility.TraceInformation( "Entering solution folder '{0}'.", project.GetNameSafe() ?? "null" );

                foreach ( ProjectItem projitem in project.ProjectItems )
                {
                    // Items whose Object is not a Project are skipped; nested solution folders
                    // recurse further.
                    Project subproject = projitem.Object as Project;
                    if ( subproject is not null )
                    {
                        this.StartWatchProjectRecursive( subproject, projectsInSolution, ref changesCount, notify );
                    }
                }

                TraceUtility.TraceInformation( "Leaving solution folder '{0}'.", project.GetNameSafe() ?? "null" );
            }
            else
            {
                TraceUtility.TraceInformation( "Inspecting project '{0}'.", project.GetNameSafe() ?? "null" );

                // Unsupported projects are neither watched nor added to projectsInSolution, so a
                // synchronization stops any existing watcher for them.
                if ( !this.languageAdapterFactory.IsProjectSupported( project ) )
                {
                    TraceUtility.TraceInformation( "Project '{0}', of kind '{1}', is not supported. Skipping it.", project.GetNameSafe() ?? "null", this.languageAdapterFactory.FormatProjectKind(project) );
                    return;
                }

                string assemblyName = project.GetAssemblyName();
                // Projects with a null or empty assembly name are skipped the same way and also
                // drop out of projectsInSolution.
                if ( string.IsNullOrEmpty(assemblyName) )
                {
                    TraceUtility.TraceWarning( "Error with project '{0}': cannot retrieve assembly name.", project.GetUniqueNameSafe() ?? "null" );
                    return;
                }

                // An assembly already watched is left untouched: no new watcher, no event and no
                // count; only new assembly names increment changesCount.
                if ( !this.projectWatchers.ContainsKey( assemblyName ) )
                {
                    changesCount++;

                    this.StartWatchProject( assemblyName, project );

                    if ( notify )
                    {
                        this.ProjectAdded?.Invoke( this, new ProjectEventArgs( project ) );
                    }
                }

                // The name is recorded in lower case whether or not it was new, because
                // SynchronizeProjectList compares lower-cased names using the list's
                // case-sensitive Contains.
                if ( projectsInSolution != null )
                {
                    projectsInSolution.Add( assemblyName.ToLowerInvariant() );
                }
            }
        }

        /// <summary>
        /// Every supported project reachable through solution folders gets a watcher, and every
        /// watcher whose assembly name was not seen is stopped. ProjectAdded is not raised here;
        /// only ProjectCollectionChanged is raised, with the full list.
        /// </summary>
        public void SynchronizeProjectList()
        {
            TraceUtility.TraceInformation( "Synchronizing project list." );

            int changesCount = 0;

            try
            {
                // The capacity is only the top-level count; projects nested in solution folders
                // grow the list beyond it.
                var watchedProjectAssemblyNames = new List<string>(this.dte.Solution.Projects.Count);

                foreach ( Project project in this.dte.Solution.Projects )
                {
                    this.StartWatchProjectRecursive( project, watchedProjectAssemblyNames, ref changesCount, false );
                }

                // Remove those projects that are watched but no longer in the solution.
                foreach ( var projectWatcher in new List<ProjectWatcher>( projectWatchers.Values ) )
                {
                    // Both sides are lower-cased invariantly, so a watcher keyed "MyLib" is kept
                    // when the project now reports "mylib".
                    if ( !watchedProjectAssemblyNames.Contains( projectWatcher.AssemblyName.ToLowerInvariant() ) )
                    {
                        changesCount++;
                        this.StopWatchProject( projectWatcher );
                    }
                }
            }
            finally
            {
                // The count is traced even when enumeration throws; in that case the exception
                // propagates and ProjectCollectionChanged is not raised.
                TraceUtility.TraceInformation( "Synchronizing project list: done. {0} change(s) done.", changesCount );
            }

            // The event gets a new list of Project objects built from a snapshot of the watchers
            // taken after synchronization.
            var projectWatchersCopy = new List<ProjectWatcher>( this.projectWatchers.Values );
            var projects = new List<Project>( projectWatchersCopy.Count );

            foreach ( var projectWatcher in projectWatchersCopy )
            {
                projects.Add( projectWatcher.Project );
            }

            this.ProjectCollectionChanged?.Invoke( this, new ProjectCollectionEventArgs( projects ) );
        }

        /// <summary>
        /// Callers check ContainsKey first, so each assembly name is added once; the Dirty
        /// subscription routes the watcher's changes into Refresh.
        /// </summary>
        private void StartWatchProject( string assemblyName, Project project )
        {
            TraceUtility.TraceInformation( "Detected new project: {0}.", project.GetNameSafe() ?? "null");

            ProjectWatcher projectWatcher = new ProjectWatcher( assemblyName, project, this.solutionParserActor );
            this.projectWatchers.Add( assemblyName, projectWatcher );
            projectWatcher.Dirty += this.OnProjectDirty;
        }

        /// <summary>
        /// Reverses StartWatchProject and also unloads the assembly from the parser actor under the
        /// same name; unsubscribing before Dispose keeps the watcher from calling OnProjectDirty
        /// while it is torn down.
        /// </summary>
        private void StopWatchProject( ProjectWatcher projectWatcher )
        {
            TraceUtility.TraceInformation( "Removed project: {0}.", projectWatcher.AssemblyName );
            projectWatcher.Dirty -= this.OnProjectDirty;
            projectWatcher.Dispose();
            this.solutionParserActor.Unload( projectWatcher.AssemblyName );
            this.projectWatchers.Remove( projectWatcher.AssemblyName );

            this.isDirty = true;
        }

        [EventHandler]
        private void OnProjectDirty( object sender, EventArgs e )
        {
            this.Refresh();
        }

        public void Dispose()
        {
            // The timer is disposed first, then every watcher, then the dictionary is emptied.
            this.quietPeriodTimer.Dispose();

            foreach ( var watchedProject in projectWatchers.Values )
            {
                watchedProject.Dispose();
            }

            projectWatchers.Clear();
        }

        [EventHandler]
        private void OnOptionsChanged( object sender, EventArgs e )
        {
            // The option is a number of seconds: a value of 2 sets a two-second quiet period.
            this.quietPeriodTimer.Delay = TimeSpan.FromSeconds( this.optionsService.AdvancedOptions.DelayAfterSymbolFileChanged );
        }

        [EventHandler]
        private void OnActorQueueEmpty( object sender, EventArgs e )
        {
            // Runs once the parser actor has drained its queue.
            this.OnChangesCompleted();
        }

        /// <summary>
        /// Fires the SolutionInfo update at most once per dirty period: isDirty is cleared after
        /// firing, so a later empty queue with no new change only logs.
        /// </summary>
        private void OnChangesCompleted()
        {
            if ( this.isDirty )
            {
                TraceUtility.TraceInformation( "Actor queue empty: UI refresh required." );

                this.solutionInfo.FireUpdated();

                this.isDirty = false;
            }
            else
            {
                TraceUtility.TraceInformation( "Actor queue empty: no UI refresh required." );
            }
        }

        /// <summary>
        /// Looks up the declaration's assembly full name against keys that are project assembly
        /// names, compared case-insensitively; returns null with a warning when no watcher matches.
        /// </summary>
        public Project FindProject( DeclarationInfo declaration )
        {
            return this.FindProject( declaration.Assembly.FullName );
        }

        private Project FindProject( string name )
        {
            if ( !projectWatchers.TryGetValue( name, out var watcher ) )
            {
                TraceUtility.TraceWarning( "No project corresponds to assembly name '{0}'.", name );
                return null;
            }

            return watcher.Project;
        }

        /// <summary>
        /// The IVsSolutionEvents and IVsSolutionEvents2 handlers are implemented separately and
        /// differ. This set reacts to project load, project unload and solution close; the
        /// IVsSolutionEvents2 set reacts to solution open. Which handler runs depends on the
        /// interface the event arrives through.
        /// </summary>
        int IVsSolutionEvents.OnAfterOpenProject( IVsHierarchy pHierarchy, int fAdded )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterOpenProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseProject( IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnQueryCloseProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseProject( IVsHierarchy pHierarchy, int fRemoved )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeCloseProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterLoadProject( IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy )
        {
            try
            {
                TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterLoadProject" );
                // A loaded project has no watcher yet; the refresh lets the next synchronization
                // add one.
                this.Refresh();
                return VSConstants.S_OK;
            }
            catch ( Exception ex ) when ( ExceptionReporter.ReportException( ex ) )
            {
                throw;
            }
        }

        int IVsSolutionEvents.OnQueryUnloadProject( IVsHierarchy pRealHierarchy, ref int pfCancel )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnQueryUnloadProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeUnloadProject( IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy )
        {
            try
            {
                TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeUnloadProject" );
                // Refreshing lets the next synchronization stop the watcher of the unloaded
                // project.
                this.Refresh();
                return VSConstants.S_OK;
            }
            catch ( Exception ex ) when ( ExceptionReporter.ReportException( ex ) )
            {
                throw;
            }
        }

        int IVsSolutionEvents.OnAfterOpenSolution( object pUnkReserved, int fNewSolution )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterOpenSolution (event ignored)" );
            return VSConstants.S_OK;
        }

        public event EventHandler SolutionOpened;

        public event EventHandler SolutionClosed;

        int IVsSolutionEvents.OnQueryCloseSolution( object pUnkReserved, ref int pfCancel )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnQueryCloseSolution (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseSolution( object pUnkReserved )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeCloseSolution (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterCloseSolution( object pUnkReserved )
        {
            try
            {
                TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterCloseSolution" );
                // The refresh lets the next synchronization stop the closed solution's watchers;
                // subscribers are told of the close afterwards.
                this.Refresh();
                this.SolutionClosed?.Invoke( this, EventArgs.Empty );
                return VSConstants.S_OK;
            }
            catch ( Exception ex ) when ( ExceptionReporter.ReportException( ex ) )
            {
                throw;
            }
        }

        public event EventHandler<ProjectEventArgs> ProjectAdded;

        public event EventHandler<ProjectEventArgs> ProjectRemoved;

        public event EventHandler<ProjectCollectionEventArgs> ProjectCollectionChanged;

        int IVsSolutionEvents2.OnAfterOpenProject( IVsHierarchy pHierarchy, int fAdded )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterOpenProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnQueryCloseProject( IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnQueryCloseProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnBeforeCloseProject( IVsHierarchy pHierarchy, int fRemoved )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeCloseProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnAfterLoadProject( IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterLoadProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnQueryUnloadProject( IVsHierarchy pRealHierarchy, ref int pfCancel )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnQueryUnloadProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnBeforeUnloadProject( IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeUnloadProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnAfterOpenSolution( object pUnkReserved, int fNewSolution )
        {
            try
            {
                TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterOpenSolution" );
                // Resets the shared SolutionInfo instead of replacing it, then forces an immediate
                // refresh so the new solution's projects are synchronized without waiting for the
                // delay; subscribers are notified last.
                this.solutionInfo.Reset();
                this.quietPeriodTimer.ForceNow();
                this.SolutionOpened?.Invoke( this, EventArgs.Empty );
                return VSConstants.S_OK;
            }
            catch ( Exception ex ) when ( ExceptionReporter.ReportException( ex ) )
            {
                throw;
            }
        }

        int IVsSolutionEvents2.OnQueryCloseSolution( object pUnkReserved, ref int pfCancel )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnQueryCloseSolution (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnBeforeCloseSolution( object pUnkReserved )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeCloseSolution (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnAfterCloseSolution( object pUnkReserved )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterCloseSolution (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnAfterMergeSolution( object pUnkReserved )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterMergeSolution (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionLoadEvents.OnBeforeOpenSolution( string pszSolutionFilename )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeOpenSolution (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionLoadEvents.OnBeforeBackgroundSolutionLoadBegins()
        {
            try
            {
                TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeBackgroundSolutionLoadBegins" );
                // Held until OnAfterBackgroundSolutionLoadComplete, so projects loading in the
                // background do not each start a refresh.
                this.solutionBackgroundLoadPendingCookie = this.quietPeriodTimer.Pause();
                return VSConstants.S_OK;
            }
            catch ( Exception ex ) when ( ExceptionReporter.ReportException( ex ) )
            {
                throw;
            }
        }

        int IVsSolutionLoadEvents.OnQueryBackgroundLoadProjectBatch( out bool pfShouldDelayLoadToNextIdle )
        {
            // Setting the out value to false lets Visual Studio load the batch now instead of
            // delaying it to the next idle period.
            pfShouldDelayLoadToNextIdle = false;
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnQueryBackgroundLoadProjectBatch (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionLoadEvents.OnBeforeLoadProjectBatch( bool fIsBackgroundIdleBatch )
        {
            try
            {
                TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeLoadProjectBatch" );
                // Paired with OnAfterLoadProjectBatch; this cookie can be held together with the
                // background-load cookie.
                this.projectBatchLoadPendingCookie = this.quietPeriodTimer.Pause();
                return VSConstants.S_OK;
            }
            catch ( Exception ex ) when ( ExceptionReporter.ReportException( ex ) )
            {
                throw;
            }
        }

        int IVsSolutionLoadEvents.OnAfterLoadProjectBatch( bool fIsBackgroundIdleBatch )
        {
            try
            {
                TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterLoadProjectBatch" );
                // Releases only the batch pause without forcing a refresh;
                // OnAfterBackgroundSolutionLoadComplete is the handler that forces one.
                this.projectBatchLoadPendingCookie.Dispose();
                return VSConstants.S_OK;
            }
            catch ( Exception ex ) when ( ExceptionReporter.ReportException( ex ) )
            {
                throw;
            }
        }

        int IVsSolutionLoadEvents.OnAfterBackgroundSolutionLoadComplete()
        {
            try
            {

                TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterBackgroundSolutionLoadComplete" );
                // Release, then force, so one refresh covers the projects loaded in the
                // background.
                this.solutionBackgroundLoadPendingCookie.Dispose();
                this.quietPeriodTimer.ForceNow();
                return VSConstants.S_OK;
            }
            catch ( Exception ex ) when ( ExceptionReporter.ReportException( ex ) )
            {
                throw;
            }
        }

        int IVsUpdateSolutionEvents.UpdateSolution_Begin( ref int pfCancelUpdate )
        {
            // The solution update notifications are acknowledged without action; of this
            // interface, only OnActiveProjectCfgChange does work.
            return VSConstants.S_OK;
        }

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
            try
            {
                TraceUtility.TraceInformation( "IVsUpdateSolutionEvents.OnActiveProjectCfgChange" );
                
                // A configuration change forces an immediate refresh, which reruns
                // UpdateSymbolPath on every watcher before loads are scheduled.
                this.quietPeriodTimer.ForceNow();
                return VSConstants.S_OK;
            }
            catch ( Exception ex ) when ( ExceptionReporter.ReportException( ex ) )
            {
                throw;
            }
        }

    }
}
