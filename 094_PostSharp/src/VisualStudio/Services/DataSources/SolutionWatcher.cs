/*
 * Keeps one ProjectWatcher for each supported project in the open solution, keyed by assembly
 * name, and turns solution, project, build and load events from the IDE into deferred symbol
 * refreshes. Most events either restart the quiet-period timer, pause it while a build or batch
 * load runs, or force it to fire at once. RefreshImpl then synchronizes the watcher set with the
 * solution's projects, updates each watcher's symbol path and asks each to schedule a load through
 * the shared SolutionParserActor. Removals and loads that report changes set isDirty, and when the
 * actor queue empties, SolutionInfo.FireUpdated is raised only if that flag is set, after which it
 * is cleared.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.ExtensionManager;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Threading;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [Export( typeof(IPackageExtensionService) )]
    [Export( typeof(IModelService) )]
    [ThreadAffine]
    internal sealed class SolutionWatcher : IPackageExtensionService, IVsSolutionEvents,
                                            IVsSolutionEvents2, IModelService, IVsSolutionLoadEvents, IVsUpdateSolutionEvents
    {
        /// <summary>
        /// Project kind string that marks a solution folder; matched case-insensitively against
        /// Project.Kind so folders are walked into rather than treated as projects.
        /// </summary>
        private const string solutionFolderProjectKind = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

        [Reference]
        private QuietPeriodTimer quietPeriodTimer;

        [Child]
        private AdvisableDictionary<string, ProjectWatcher> projectWatchers = new AdvisableDictionary<string, ProjectWatcher>( StringComparer.InvariantCultureIgnoreCase );

        [Reference]
        private SolutionInfo solutionInfo = new SolutionInfo();

        [Import]
        [Reference]
        private SVsServiceProvider serviceProvider;

        /// <summary>
        /// Set when a watcher is removed or a load reports changes; read and cleared only in
        /// OnChangesCompleted, so several changes before the actor queue empties produce a single
        /// Updated notification.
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

        [Reference]
        [Import]
        private IOptionsService optionsService;

        [Reference]
        [Import]
        private ILanguageAdapterFactory languageAdapterFactory;

        [Reference]
        private DTE2 dte;

        [Reference]
        private SolutionParserActor solutionParserActor;

        /// <summary>
        /// Each pause cookie is kept so that the matching end event can dispose it and let the
        /// timer run again: build begin/done, project batch before/after, and background load
        /// begin/complete.
        /// </summary>
        private QuietPeriodTimer.PauseCookie buildPendingCookie;
        private QuietPeriodTimer.PauseCookie projectBatchLoadPendingCookie;
        private QuietPeriodTimer.PauseCookie solutionBackgroundLoadPendingCookie;

        public SolutionWatcher()
        {
            this.solutionInfo = new SolutionInfo();
        }

        public SolutionInfo Solution
        {
            get { return this.solutionInfo; }
        }

        [ExceptionHandler]
        private void OnProjectRenamed( Project project, string oldname )
        {
            // A rename can change the assembly-name key, so the whole list is re-synchronized
            // instead of patching one entry.
            TraceUtility.TraceInformation( "Project renamed: {0} -> {1}.", oldname, project.GetNameSafe() ?? "null" );
            this.SynchronizeProjectList();
            this.Refresh();
        }

        [ExceptionHandler]
        private void OnProjectRemoved( Project project )
        {
            TraceUtility.TraceInformation( "Project removed." );

            // Test if it's a supported language.
            if ( !this.languageAdapterFactory.IsProjectSupported( project ) )
            {
                return;
            }
            
            // Test if it's a supported language.
            if ( !this.languageAdapterFactory.IsProjectSupported( project ) )
            {
                return;
            }

            // Project lookup is by assembly name, the same key StartWatchProjectRecursive used
            // when the watcher was added.
            var assemblyName = project.GetAssemblyName();

            if ( assemblyName == null )
            {
                TraceUtility.TraceWarning( "Project {0} has null assembly name.", project.GetUniqueNameSafe() ?? "null");
                return;
            }

            ProjectWatcher projectWatcher;

            // A project that was never watched, for example one skipped for an empty assembly
            // name, leaves nothing to stop.
            if ( !this.projectWatchers.TryGetValue( assemblyName, out projectWatcher ) )
            {
                return;
            }

            this.StopWatchProject( projectWatcher );
            
            // StopWatchProject already sets this flag; setting it here again has no further
            // effect.
            this.isDirty = true;
            
            this.Refresh();

        }

        [ExceptionHandler]
        private void OnProjectAdded( Project project )
        {
            TraceUtility.TraceInformation( "Project added: {0}, kind: {1}.", project.GetUniqueNameSafe() ?? "null", this.languageAdapterFactory.FormatProjectKind( project ) );

            if ( !this.languageAdapterFactory.IsProjectSupported( project ) )
            {
                // Unsupported project.
                return;
            }

            // The single-argument overload is used, so a solution folder that was added has all
            // its nested projects watched too.
            this.StartWatchProjectRecursive( project );

            this.Refresh();
        }

        [ExceptionHandler]
        private void OnBuildDone( vsBuildScope scope, vsBuildAction action )
        {
            TraceUtility.TraceInformation( "Build done: scope={0}, action={1}", scope, action );

            // Releasing the build pause and then forcing the timer makes the refresh run right
            // after the build rather than waiting out another quiet period.
            this.buildPendingCookie.Dispose();
            this.quietPeriodTimer.ForceNow();
        }

        [ExceptionHandler]
        private void OnBuildBegin( vsBuildScope scope, vsBuildAction action )
        {
            TraceUtility.TraceInformation( "Build begin: scope={0}, action={1}", scope, action );
            // While the cookie is held the timer is paused, so Refresh calls made during the build
            // do not trigger a reload of symbol files still being written.
            this.buildPendingCookie = this.quietPeriodTimer.Pause();
        }

        public void Refresh()
        {
            // Does not refresh directly: it restarts the quiet-period timer, and the actual work
            // is done later by RefreshImpl.
            this.quietPeriodTimer.Restart();
        }

        [Dispatched]
        [ExceptionHandler]
        private void RefreshImpl(object sender, EventArgs args)
        {
            TraceUtility.TraceInformation("Scheduling symbol refresh.");
            // The timer is paused for the duration of the refresh and resumed when the cookie is
            // disposed, including when an exception leaves the block.
            using (this.quietPeriodTimer.Pause())
            {
                // Remap the projects.
                this.SynchronizeProjectList();

                // Update the symbol pathes.
                foreach ( ProjectWatcher projectWatcher in this.projectWatchers.Values )
                {
                    projectWatcher.UpdateSymbolPath();
                }

                // Schedule a symbol refresh.
                foreach ( ProjectWatcher projectWatcher in this.projectWatchers.Values )
                {
                    try
                    {
                        // ScheduleLoad's result is OR-ed in so that one project reporting a change
                        // keeps the flag set even if later projects report none.
                        this.isDirty |= projectWatcher.ScheduleLoad();
                    }
                    catch ( Exception ex )
                    {
                        // File access errors are traced and the loop moves on to the next project;
                        // any other exception is rethrown and ends the loop for the remaining
                        // watchers.
                        if ( ex is IOException || ex is UnauthorizedAccessException )
                        {
                            TraceUtility.TraceError( "Error loading PostSharp symbol file: " + ex.Message );
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expands a solution folder.
        /// </summary>
        private void StartWatchProjectRecursive( Project project )
        {
            // Passing a null list makes the overload only add watchers; the change count held in
            // the local is discarded.
            int a = 0;
            this.StartWatchProjectRecursive( project, null, ref a );
        }

        /// <summary>
        /// Recursive walk: solution folders are expanded through their ProjectItems, unsupported
        /// projects and projects without an assembly name are skipped, and a new watcher is started
        /// only when the assembly name is not already a key; when projectsInSolution is given,
        /// every accepted project is recorded in lower case, even already-watched ones.
        /// </summary>
        private void StartWatchProjectRecursive( Project project, List<string> projectsInSolution, ref int changesCount )
        {
            if ( solutionFolderProjectKind.Equals( project.Kind, StringComparison.InvariantCultureIgnoreCase ) )
            {
                // Expand a solution folder.

                TraceUtility.TraceInformation( "Entering solution folder '{0}'.", project.GetNameSafe() ?? "null" );

                foreach ( ProjectItem item in project.ProjectItems )
                {
                    // Only items whose Object is a Project are followed; other items inside a
                    // solution folder, such as plain files, are ignored.
                    Project childProject = item.Object as Project;
                    if ( childProject != null )
                    {
                        this.StartWatchProjectRecursive( childProject, projectsInSolution, ref changesCount );
                    }
                }

                TraceUtility.TraceInformation( "Leaving solution folder '{0}'.", project.GetNameSafe() ?? "null" );
                return;
            }

            // Determine if this is a supported project.
            TraceUtility.TraceInformation( "Inspecting project '{0}'.", project.GetNameSafe() ?? "null" );
            if ( !this.languageAdapterFactory.IsProjectSupported( project ) )
            {
                TraceUtility.TraceInformation( "Project '{0}', of kind '{1}', is not supported. Skipping it.", project.GetNameSafe() ?? "null",
                                               this.languageAdapterFactory.FormatProjectKind( project ) );
                return;
            }

            // Find the project name.
            string assemblyName = project.GetAssemblyName();

            if ( string.IsNullOrEmpty( assemblyName ) )
            {
                TraceUtility.TraceWarning( "Error with project '{0}': cannot retrieve assembly name.", project.GetUniqueNameSafe() ?? "null" );
                return;
            }

            // Watch the project is not already watched.
            if ( !this.projectWatchers.ContainsKey( assemblyName ) )
            {
                // Counted only when a watcher is actually created; a project already watched still
                // reaches the list below so that SynchronizeProjectList does not remove it.
                changesCount++;
                this.StartWatchProject( assemblyName, project );
            }

            if ( projectsInSolution != null )
            {
                // Lower-casing here and in SynchronizeProjectList lets the ordinal List.Contains
                // check match names case-insensitively, in line with the dictionary's comparer.
                projectsInSolution.Add( assemblyName.ToLowerInvariant() );
            }
        }

        /// <summary>
        /// Makes the watcher set equal to the supported projects now in the solution: first adds
        /// watchers for new assembly names, then stops watchers whose names were not seen. Example:
        /// with watchers for Foo and Baz and projects Foo and Bar, Bar is added and Baz is stopped,
        /// giving a count of 2 in the trace.
        /// </summary>
        public void SynchronizeProjectList()
        {
            TraceUtility.TraceInformation( "Synchronizing project list." );
            int changesCount = 0;
            try
            {
                // The capacity is only the number of top-level entries; projects nested in
                // solution folders grow the list past it.
                List<string> projectsInSolution = new List<string>( this.dte.Solution.Projects.Count );

                // Add new projects.
                foreach ( Project project in this.dte.Solution.Projects )
                {
                    this.StartWatchProjectRecursive( project, projectsInSolution, ref changesCount );
                }

                // Remove projects that are no longer there.
                foreach ( ProjectWatcher removedProject in new List<ProjectWatcher>( this.projectWatchers.Values ) )
                {
                    if ( !projectsInSolution.Contains( removedProject.AssemblyName.ToLowerInvariant() ) )
                    {
                        changesCount++;
                        this.StopWatchProject( removedProject );
                    }
                }
            }
            finally
            {
                // In the finally block so the count is traced even when enumerating the solution
                // throws.
                TraceUtility.TraceInformation( "Synchronizing project list: done. {0} change(s) done.", changesCount );
            }
        }

        private void StartWatchProject( string assemblyName, Project project )
        {
            TraceUtility.TraceInformation( "Detected new project: {0}.", project.GetNameSafe() ?? "null" );
            ProjectWatcher projectWatcher = new ProjectWatcher( assemblyName, project, this.solutionParserActor );
            this.projectWatchers.Add( assemblyName, projectWatcher );
            // Dirty notifications from the watcher restart the quiet-period timer through
            // OnProjectDirty.
            projectWatcher.Dirty += this.OnProjectDirty;
        }

        private void StopWatchProject( ProjectWatcher projectWatcher )
        {
            TraceUtility.TraceInformation( "Removed project: {0}.", projectWatcher.AssemblyName );
            // Detaching the handler first means this watcher cannot restart the timer once it has
            // been removed.
            projectWatcher.Dirty -= this.OnProjectDirty;
            projectWatcher.Dispose();
            // The parser actor is told to drop the assembly as well, so its symbols disappear from
            // the model on the next update, which isDirty forces.
            this.solutionParserActor.Unload( projectWatcher.AssemblyName );
            this.projectWatchers.Remove( projectWatcher.AssemblyName );
            this.isDirty = true;
        }

        [Dispatched]
        [ExceptionHandler]
        private void OnProjectDirty( object sender, EventArgs e )
        {
            this.quietPeriodTimer.Restart();
        }

        public void Dispose()
        {
            // Only the timer and the watchers are disposed; the watchers are not unloaded from the
            // parser actor, and their Dirty handlers are not detached.
            this.quietPeriodTimer.Dispose();
            foreach ( ProjectWatcher projectWatcher in this.projectWatchers.Values )
            {
                projectWatcher.Dispose();
            }
            this.projectWatchers.Clear();
        }

        [Dispatched]
        [ExceptionHandler]
        private void OnOptionsChanged( object sender, EventArgs e )
        {
            // The option is given in seconds; a value of 2, for example, sets a quiet period of
            // two seconds.
            this.quietPeriodTimer.Delay = TimeSpan.FromSeconds( this.optionsService.AdvancedOptions.DelayAfterSymbolFileChanged );
        }

        [Dispatched]
        [ExceptionHandler]
        private void OnActorQueueEmpty( object sender, EventArgs e )
        {
            // Runs when the parser actor has no work left, which is the point where all scheduled
            // loads are done and a single UI update can be raised.
            this.OnChangesCompleted();
        }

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

        public Project FindProject( DeclarationInfo declaration )
        {
            // The declaration's assembly full name is used as the key, so it must equal the string
            // that GetAssemblyName gave when the watcher was created (ignoring case) for a project
            // to be found.
            return this.FindProject( declaration.Assembly.FullName );
        }

        private Project FindProject( string name )
        {
            ProjectWatcher projectWatcher;

            if ( !this.projectWatchers.TryGetValue( name, out projectWatcher ) )
            {
                TraceUtility.TraceWarning( "No project corresponds to assembly name '{0}'.", name );
                // Callers get null, not an exception, when no watcher matches.
                return null;
            }
            else
            {
                return projectWatcher.Project;
            }
        }



        /// <summary>
        /// The explicit IVsSolutionEvents and IVsSolutionEvents2 members are separate
        /// implementations, so the same callback can act through one interface and be ignored
        /// through the other, as OnAfterLoadProject and OnAfterCloseSolution do.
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

        [ExceptionHandler]
        int IVsSolutionEvents.OnAfterLoadProject( IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterLoadProject" );
            // A loaded project may bring a new assembly, so the deferred refresh re-synchronizes
            // the watcher list.
            this.Refresh();
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryUnloadProject( IVsHierarchy pRealHierarchy, ref int pfCancel )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnQueryUnloadProject (event ignored)" );
            return VSConstants.S_OK;
        }

        [ExceptionHandler]
        int IVsSolutionEvents.OnBeforeUnloadProject( IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeUnloadProject" );
            // Refresh only restarts the timer, so the synchronization runs after the quiet period,
            // when the unloaded project should be gone from the solution's project list.
            this.Refresh();
            return VSConstants.S_OK;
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

        [ExceptionHandler]
        int IVsSolutionEvents.OnAfterCloseSolution( object pUnkReserved )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterCloseSolution" );
            // Refreshing after close lets the next synchronization find no projects and stop every
            // watcher.
            this.Refresh();
            this.SolutionClosed?.Invoke( this, EventArgs.Empty );
            return VSConstants.S_OK;
        }


        #region IVsSolutionEvents2 Members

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

        [ExceptionHandler]
        int IVsSolutionEvents2.OnAfterOpenSolution( object pUnkReserved, int fNewSolution )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterCloseSolution" );
            // Old solution data is reset before the timer is forced, so the forced refresh builds
            // on a clean SolutionInfo before SolutionOpened is raised.
            this.solutionInfo.Reset();
            this.quietPeriodTimer.ForceNow();

            this.SolutionOpened?.Invoke( this, EventArgs.Empty );

            return VSConstants.S_OK;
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

        #endregion

        #region  IVsSolutionLoadEvents Members

        int IVsSolutionLoadEvents.OnBeforeOpenSolution( string pszSolutionFilename )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeOpenSolution (event ignored)" );
            return VSConstants.S_OK;
        }

        [ExceptionHandler]
        int IVsSolutionLoadEvents.OnBeforeBackgroundSolutionLoadBegins()
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeBackgroundSolutionLoadBegins" );
            // Paired with OnAfterBackgroundSolutionLoadComplete, which disposes this cookie and
            // forces a refresh once all projects are in.
            this.solutionBackgroundLoadPendingCookie = this.quietPeriodTimer.Pause();
            return VSConstants.S_OK;
        }

        int IVsSolutionLoadEvents.OnQueryBackgroundLoadProjectBatch( out bool pfShouldDelayLoadToNextIdle )
        {
            // Always lets the IDE load the batch now rather than delaying it to the next idle
            // time.
            pfShouldDelayLoadToNextIdle = false;
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnQueryBackgroundLoadProjectBatch (event ignored)" );
            return VSConstants.S_OK;
        }

        [ExceptionHandler]
        int IVsSolutionLoadEvents.OnBeforeLoadProjectBatch( bool fIsBackgroundIdleBatch )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeLoadProjectBatch" );
            // Pauses refreshes while one batch of projects loads; OnAfterLoadProjectBatch releases
            // the pause but does not force the timer.
            this.projectBatchLoadPendingCookie = this.quietPeriodTimer.Pause();
            return VSConstants.S_OK;
        }

        [ExceptionHandler]
        int IVsSolutionLoadEvents.OnAfterLoadProjectBatch( bool fIsBackgroundIdleBatch )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterLoadProjectBatch" );
            this.projectBatchLoadPendingCookie.Dispose();
            return VSConstants.S_OK;
        }

        [ExceptionHandler]
        int IVsSolutionLoadEvents.OnAfterBackgroundSolutionLoadComplete()
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterBackgroundSolutionLoadComplete" );
            this.solutionBackgroundLoadPendingCookie.Dispose();
            // Forces a refresh once loading completes, so the projects that arrived are picked up
            // without waiting for another quiet period.
            this.quietPeriodTimer.ForceNow();
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsUpdateSolutionEvents Members

        int IVsUpdateSolutionEvents.UpdateSolution_Begin( ref int pfCancelUpdate )
        {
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

        [ExceptionHandler]
        int IVsUpdateSolutionEvents.OnActiveProjectCfgChange( IVsHierarchy pIVsHierarchy )
        {
            TraceUtility.TraceInformation( "IVsUpdateSolutionEvents.OnActiveProjectCfgChange" );
            // A configuration change can alter a project's output and symbol paths, so the refresh
            // is forced to run at once.
            this.quietPeriodTimer.ForceNow();
            return VSConstants.S_OK;
        }

        #endregion
    }
}
