/*
 * Tracks the solution's C# projects, keeping one ProjectWatcher per project keyed by assembly
 * name, and tells SolutionInfo when the symbol data they load changes. Solution, project and build
 * events re-synchronize that dictionary with the DTE project list and queue refreshes on the
 * thread pool. A refresh loads every watcher and calls FireUpdated only if something changed. A
 * watcher's Dirty event arms a one-shot timer that triggers a delayed refresh, unless a build is
 * running. The projectWatchers lock guards the dictionary, timerSync guards the timer, and
 * lock(this) guards the refreshing flag and the SolutionOpened handlers.
 */
#region Using Directives

using EnvDTE;
using EnvDTE80;
using PostSharp.VisualStudio;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Constants = EnvDTE.Constants;
using Thread = System.Threading.Thread;

#endregion

namespace PostSharp.VisualStudio.Services.DataSources
{
    internal class SolutionWatcher : IDisposable, IVsSolutionEvents
    {
        /// <summary>
        /// Only project kinds listed here get a watcher; the key is the kind GUID and the value is
        /// the display text that FormatProjectKind returns.
        /// </summary>
        private static readonly Dictionary<string, string> supportedProjectKinds = new Dictionary<string, string>( StringComparer.InvariantCultureIgnoreCase ) { { "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}", "C#" } };

        /// <summary>
        /// These are used only for display names; the solution folder kind is still walked by
        /// StartWatchProjectRecursive. The const used here is declared below, which works because
        /// consts are compile-time values, not fields initialized in textual order.
        /// </summary>
        private static readonly Dictionary<string, string> unsupportedProjectKinds =
            new Dictionary<string, string>( StringComparer.InvariantCultureIgnoreCase )
                {
                    { "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}", "VC++" }, { solutionFolderProjectKind, "Solution Folder" }
                };

        private const string solutionFolderProjectKind = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

        /// <summary>
        /// Guards creation, restart and disposal of the timer, which are reached from event
        /// handlers and from DisableTimer.
        /// </summary>
        private readonly object timerSync;

        private Timer timer;
        private readonly Dictionary<string, ProjectWatcher> projectWatchers;
        private readonly SolutionInfo solutionInfo;
        private readonly DTE2 dte;
        /// <summary>
        /// While true, EnableTimer ignores Dirty events; the build-done handler clears it and
        /// schedules a single refresh.
        /// </summary>
        private bool isBuilding;
        /// <summary>
        /// Set when a watcher is stopped or a Load reports changes; RefreshImpl fires Updated once
        /// and then clears it.
        /// </summary>
        private bool isDirty;
        private readonly BuildEvents buildEvents;
        private readonly SolutionEvents solutionEvents;
        private readonly IVsSolution solution;
        private uint adviseSolutionEventsCookie;
        /// <summary>
        /// Set and tested under lock(this) in RefreshCallback so only one thread-pool refresh runs
        /// at a time.
        /// </summary>
        private volatile bool refreshing;
        private readonly IGeneralOptions generalOptions;

        public SolutionInfo Solution
        {
            get { return this.solutionInfo; }
        }

        /// <summary>
        /// Converts the project type to a description string.
        /// </summary>
        /// <param name="project"></param>
        private static string FormatProjectKind( Project project )
        {
            string description;

            if ( supportedProjectKinds.TryGetValue( project.Kind, out description ) )
                return description;

            if ( unsupportedProjectKinds.TryGetValue( project.Kind, out description ) )
                return description;

            // Unknown kinds fall back to the raw kind GUID string.
            return project.Kind;
        }


        private static bool IsProjectSupported( Project project )
        {
            return supportedProjectKinds.ContainsKey( project.Kind );
        }


        [ExceptionHandler]
        private void OnProjectRenamed( Project project, string oldname )
        {
            // Re-synchronizing picks up a changed assembly name: a new watcher is started under
            // the new name and the one under the old name is stopped.
            SynchronizeProjectList();
            this.ScheduleRefresh();
        }


        [ExceptionHandler]
        private void OnProjectRemoved( Project project )
        {
            if ( !IsProjectSupported( project ) )
                return;


            lock ( this.projectWatchers )
            {
                if ( !IsProjectSupported( project ) )
                    // double-check
                    return;

                string assemblyName = GetProjectAssemblyName( project );
                ProjectWatcher projectWatcher;
                // Watchers are keyed by assembly name, so a removed project that was never watched
                // returns here without marking the state dirty.
                if ( !projectWatchers.TryGetValue( assemblyName, out projectWatcher ) )
                    return;

                this.StopWatchProject( projectWatcher );
            }

            this.isDirty = true;
            ScheduleRefresh();
        }


        [ExceptionHandler]
        private void OnProjectAdded( Project project )
        {
            if ( IsProjectSupported( project ) )
            {
                this.StartWatchProjectRecursive( project, null );
                // Queues RefreshCallback directly, without the timer reset and symbol-path update
                // that ScheduleRefresh does.
                ThreadPool.QueueUserWorkItem( RefreshCallback );
            }
        }


        [ExceptionHandler]
        private void OnBuildDone( vsBuildScope scope, vsBuildAction action )
        {
                this.isBuilding = false;
            ScheduleRefresh();
        }

        [ExceptionHandler]
        private void OnBuildBegin( vsBuildScope scope, vsBuildAction action )
        {
            this.DisableTimer();
                this.isBuilding = true;
        }


        [RequireGuiThread]
        public void ScheduleRefresh()
        {
            this.DisableTimer();
            
            
            // Symbol paths are updated on the calling thread before the background refresh loads
            // them.
            foreach (ProjectWatcher projectWatcher in this.projectWatchers.Values)
                projectWatcher.UpdateSymbolPath();


            ThreadPool.QueueUserWorkItem(this.RefreshCallback);
        }

        [ExceptionHandler]
        private void RefreshCallback( object state )
        {
            lock ( this )
            {
                // A refresh requested while another one runs is dropped, not queued.
                if ( this.refreshing )
                    return;

                this.refreshing = true;
            }

            this.DisableTimer();


            try
            {
                this.RefreshImpl();
            }
            finally
            {
                // Always cleared, even if RefreshImpl throws, so later refreshes are not blocked.
                this.refreshing = false;
            }
        }

        /// <summary>
        /// Returns the assembly name (with the extension, like "xyz.exe" or "abc.dll") of the specified project.
        /// </summary>
        /// <param name="project">Project.</param>
        /// <returns>Assembly name with extension.</returns>
        private static string GetProjectAssemblyName( Project project )
        {
            return (string) project.Properties.Item( "AssemblyName" ).Value;
        }


        private void StartWatchProjectRecursive( Project project, List<string> projectsInSolution )
        {
            // Solution folders hold no assembly; their items whose Object is a Project are walked
            // recursively, so nested folders are handled at any depth.
            if ( solutionFolderProjectKind.Equals( project.Kind, StringComparison.InvariantCultureIgnoreCase ) )
            {
                foreach ( ProjectItem item in project.ProjectItems )
                {
                    if ( item.Object is Project subProject )
                        this.StartWatchProjectRecursive( subProject, projectsInSolution );
                }
            }
            else
            {
                if ( !IsProjectSupported( project ) )
                    return;

                string assemblyName = GetProjectAssemblyName( project );

                // Projects with a null or empty assembly name get no watcher and are not recorded
                // as present.
                if ( string.IsNullOrEmpty( assemblyName ) ) // Suppress projects without assembly name
                    return;


                if ( !projectWatchers.ContainsKey( assemblyName ) )
                    StartWatchProject( assemblyName, project );


                // The name is recorded even if a watcher already existed, so
                // SynchronizeProjectList keeps watchers for projects that are still present. A
                // null list, as passed by OnProjectAdded, skips this step.
                if ( projectsInSolution != null )
                    projectsInSolution.Add( assemblyName.ToLowerInvariant() );
            }
        }

        [RequireGuiThread]
        public void SynchronizeProjectList()
        {
            List<string> projectsInSolution = new List<string>( dte.Solution.Projects.Count );

            lock ( this.projectWatchers )
            {
                foreach ( Project project in dte.Solution.Projects )
                    StartWatchProjectRecursive( project, projectsInSolution );


                // Copied first because StopWatchProject removes entries, and changing a Dictionary
                // while enumerating it throws. For example, with watchers for A and B and only A
                // still in the solution, the list holds "a", so only B's watcher is stopped.
                List<ProjectWatcher> watchers = new List<ProjectWatcher>( projectWatchers.Values );
                foreach ( ProjectWatcher pw in watchers )
                {
                    if ( !projectsInSolution.Contains( pw.AssemblyName.ToLowerInvariant() ) )
                        this.StopWatchProject( pw );
                }
            }
        }

        private void StartWatchProject( string assemblyName, Project project )
        {
            ProjectWatcher projectWatcher = new ProjectWatcher( assemblyName, project, this.solutionInfo );
            // Dictionary.Add throws on a duplicate key, so callers check ContainsKey first.
            projectWatchers.Add( assemblyName, projectWatcher );

            projectWatcher.Dirty += this.OnProjectDirty;
        }

        private void StopWatchProject( ProjectWatcher projectWatcher )
        {
            // Unsubscribed before disposal so a late Dirty event from this watcher cannot arm the
            // timer.
            projectWatcher.Dirty -= this.OnProjectDirty;
            projectWatcher.Dispose();
            projectWatchers.Remove( projectWatcher.AssemblyName );
            // Marks the state dirty so the next refresh fires Updated even if no remaining watcher
            // loads new data.
            this.isDirty = true;
        }
        
        private void RefreshImpl()
        {
            ProjectWatcher[] projectWatcherArray;

            lock ( this.projectWatchers )
            {
                // Snapshot taken under the lock so the slow Load calls run without holding it.
                projectWatcherArray = new ProjectWatcher[projectWatchers.Count];
                this.projectWatchers.Values.CopyTo( projectWatcherArray, 0 );
            }

            foreach ( ProjectWatcher pw in projectWatcherArray )
            {
                try
                {
                    // Load returns whether its data changed; OR-ing keeps one true result from
                    // being overwritten by later false ones.
                    this.isDirty |= pw.Load();
                }
                catch ( Exception ex )
                {
                    // File access errors are shown as high-priority build tasks in the task list;
                    // other exceptions are caught and ignored, so one failing watcher does not
                    // stop the others from loading.
                    if ( ex is IOException || ex is UnauthorizedAccessException )
                    {
                        VsPackage.Instance.AddTask(
                            new Task
                                {
                                    Category = TaskCategory.BuildCompile,
                                    Priority = TaskPriority.High,
                                    Text = "Error loading PostSharp symbol file: " + ex.Message
                                } );
                    }
                }
            }


            if ( this.isDirty )
            {
                solutionInfo.FireUpdated();
                this.isDirty = false;
            }
            

        }

        /// <summary>
        /// Called for each Dirty event. Change restarts the countdown, so a burst of events
        /// collapses into one refresh. With a delay of 2, events at 0 s and 1.5 s give one refresh
        /// at about 3.5 s.
        /// </summary>
        private void EnableTimer()
        {
            if ( this.isBuilding )
                return;

            int delay = this.generalOptions.DelayAfterSymbolFileChanged;

            lock ( this.timerSync )
            {
                if ( this.timer == null )
                    this.timer = new Timer( this.OnTimerElapsed );

                // The option is in seconds and is multiplied to milliseconds; a period of -1 makes
                // the timer fire once.
                this.timer.Change( 1000 * generalOptions.DelayAfterSymbolFileChanged, -1 );
            }
        }

        private void OnTimerElapsed( object state )
        {
            // Calls RefreshImpl directly, so this path does not check or set the refreshing flag.
            this.RefreshImpl();
        }


        private void DisableTimer()
        {
            lock ( this.timerSync )
            {
                if ( this.timer != null )
                {
                    // Disposed and set to null so the next EnableTimer builds a new timer.
                    this.timer.Dispose();
                    this.timer = null;
                }
            }
        }

        private void OnProjectDirty( object sender, EventArgs e )
        {
            this.EnableTimer();
        }

        public void Dispose()
        {
            // The timer is stopped first so no new timed refresh starts while the watchers are
            // being disposed.
            DisableTimer();

            lock ( this.projectWatchers )
            {

                foreach ( ProjectWatcher projectWatcher in this.projectWatchers.Values )
                    projectWatcher.Dispose();

                this.projectWatchers.Clear();
            }
        }


        public Project FindProject( DeclarationInfo declaration )
        {
            // Looks up by the assembly's FullName; returns null when no watcher is stored under
            // that key.
            return this.FindProject( declaration.Assembly.FullName );
        }


        private Project FindProject( string name )
        {
            ProjectWatcher projectWatcher;

            if ( !projectWatchers.TryGetValue( name, out projectWatcher ) )
                return null;

            return projectWatcher.Project;
        }




        #region IVsSolutionEvents interface

        // OnAfterOpenProject
        [ExceptionHandler]
        int IVsSolutionEvents.OnAfterOpenProject( IVsHierarchy pHierarchy, int fAdded )
        {
            // 0 is S_OK; the project-level notifications are acknowledged without action, because
            // project changes are handled by the DTE project events above.
            return 0;
        }

        int IVsSolutionEvents.OnQueryCloseProject( IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel )
        {
            // pfCancel is left unchanged, so closing is not vetoed.
            return 0;
        }

        int IVsSolutionEvents.OnBeforeCloseProject( IVsHierarchy pHierarchy, int fRemoved )
        {
            return 0;
        }

        // OnAfterLoadProject
        [ExceptionHandler]
        int IVsSolutionEvents.OnAfterLoadProject( IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy )
        {
            return 0;
        }

        int IVsSolutionEvents.OnQueryUnloadProject( IVsHierarchy pRealHierarchy, ref int pfCancel )
        {
            return 0;
        }

        int IVsSolutionEvents.OnBeforeUnloadProject( IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy )
        {
            return 0;
        }

        event EventHandler solutionOpened;

        public event EventHandler SolutionOpened
        {
            add
            {
                // Handlers are added and removed under lock(this), the same monitor
                // RefreshCallback uses for its flag.
                lock ( this )
                {
                    this.solutionOpened += value;
                }
            }
            remove
            {
                lock ( this )
                {
                    this.solutionOpened -= value;
                }
            }
        }

        // OnAfterOpenSolution
        int IVsSolutionEvents.OnAfterOpenSolution( object pUnkReserved, int fNewSolution )
        {
            // Builds the watcher set for the newly opened solution, starts a refresh, and then
            // tells subscribers the solution is open.
            this.SynchronizeProjectList();
            this.ScheduleRefresh();

            if (this.solutionOpened != null)
                this.solutionOpened(this, EventArgs.Empty);


            return 0;
        }

        int IVsSolutionEvents.OnQueryCloseSolution( object pUnkReserved, ref int pfCancel )
        {
            return 0;
        }

        int IVsSolutionEvents.OnBeforeCloseSolution( object pUnkReserved )
        {
            return 0;
        }


        int IVsSolutionEvents.OnAfterCloseSolution( object pUnkReserved )
        {
            // Re-synchronizes with the projects DTE now lists, stopping watchers for any that are
            // gone, and refreshes so SolutionInfo sees the change.
            this.SynchronizeProjectList();
            this.ScheduleRefresh();
            return 0;
        }

        #endregion
    }
}
