/*
 * Tracks the C# projects of the open Visual Studio solution and keeps their symbol data, held in a
 * shared SolutionInfo, up to date. Solution, project and build events first synchronize the
 * projectWatchers dictionary with the solution's project tree, then queue a refresh on the thread
 * pool. RefreshImpl loads every ProjectWatcher and raises SolutionInfo's update only when
 * something changed. A watcher reporting Dirty re-arms a one-shot timer, so changes are reloaded
 * after a configured delay unless a build is running. A small serializable exception type for
 * symbol-file errors is also declared here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Threading;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.DataSources
{
    internal class SolutionWatcher : IDisposable, IVsSolutionEvents
    {
        /// <summary>
        /// Maps project-kind GUIDs to display names; only kinds listed here are watched, and
        /// IsProjectSupported checks membership in this table alone.
        /// </summary>
        private static readonly Dictionary<string, string> supportedProjectKinds = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase) { { "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}", "C#" } };
        /// <summary>
        /// Kinds listed only to give readable names in trace messages; being listed here does not
        /// make a project supported.
        /// </summary>
        private static readonly Dictionary<string, string> unsupportedProjectKinds = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase) { { "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}", "VC++" }, { "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", "Solution Folder" } };
        /// <summary>
        /// Lock object guarding creation, re-arming and disposal of the timer, which can be touched
        /// from the GUI thread, pool threads and watcher events.
        /// </summary>
        private readonly object timerSync;
        /// <summary>
        /// One-shot delayed-refresh timer; null whenever no delayed refresh is pending.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Watchers keyed by the project's AssemblyName property; guarded by locking this
        /// dictionary itself.
        /// </summary>
        private readonly Dictionary<string, ProjectWatcher> projectWatchers;

        private readonly SolutionInfo solutionInfo;

        private readonly DTE2 dte;

        /// <summary>
        /// Set between build begin and build done; while true, EnableTimer will not arm the delayed
        /// refresh.
        /// </summary>
        private bool isBuilding;
        /// <summary>
        /// Set when a watcher's Load reports a change or a watcher is removed; RefreshImpl raises
        /// the update and then clears it.
        /// </summary>
        private bool isDirty;

        private readonly BuildEvents buildEvents;
        private readonly SolutionEvents solutionEvents;

        private readonly IVsSolution solution;
        private uint adviseSolutionEventsCookie;

        /// <summary>
        /// Guards against two refreshes running at once; set and tested under lock(this) in
        /// RefreshCallback.
        /// </summary>
        private volatile bool refreshing;

        private readonly IGeneralOptions generalOptions;

        public SolutionInfo Solution
        {
            get { return this.solutionInfo; }
        }

        public event EventHandler SolutionOpened;

        /// <summary>
        /// Returns a readable kind name, trying the supported table first and then the unsupported
        /// one, else the raw Kind string; for example the first C# GUID gives "C#", and an unknown
        /// GUID is returned unchanged.
        /// </summary>
        private static string FormatProjectKind(Project project)
        {
            string formattedKind;
            if (SolutionWatcher.supportedProjectKinds.TryGetValue(project.Kind, out formattedKind))
            {
                return formattedKind;
            }

            if (SolutionWatcher.unsupportedProjectKinds.TryGetValue(project.Kind, out formattedKind))
            {
                return formattedKind;
            }

            return project.Kind;
        }

        private static bool IsProjectSupported(Project project)
        {
            return SolutionWatcher.supportedProjectKinds.ContainsKey(project.Kind);
        }

        [ExceptionHandler]
        private void OnProjectRenamed(Project project, string oldname)
        {
            Trace.TraceInformation("Project renamed: {0} -> {1}.", oldname, project.Name);
            this.SynchronizeProjectList();
            this.ScheduleRefresh();
        }

        [ExceptionHandler]
        private void OnProjectRemoved(Project project)
        {
            Trace.TraceInformation("Project removed.");

            // Unsupported projects never got a watcher, so there is nothing to stop and no refresh
            // is needed.
            if (IsProjectSupported(project))
            {
                string assemblyName;
                lock (this.projectWatchers)
                {
                    if (!IsProjectSupported(project))
                        return;

                    // The assembly name is the dictionary key, so it is read from the project
                    // being removed to find its watcher.
                    assemblyName = SolutionWatcher.GetProjectAssemblyName(project);

                    ProjectWatcher projectWatcher;
                    if (!this.projectWatchers.TryGetValue(assemblyName, out projectWatcher))
                        return;

                    this.StopWatchProject(projectWatcher);
                }

                // StopWatchProject has already set isDirty; the refresh then raises the update so
                // consumers drop the removed project's symbols.
                this.isDirty = true;
                this.ScheduleRefresh();
            }
        }

        [ExceptionHandler]
        private void OnProjectAdded(Project project)
        {
            Trace.TraceInformation("Project added: {0}, kind: {1}.", project.UniqueName,
                                   SolutionWatcher.FormatProjectKind(project));

            if (!IsProjectSupported(project))
            {
                return;
            }

            // Passing null skips collecting names, since only this one project is added and no
            // stale-watcher pruning is wanted.
            lock (this.projectWatchers)
            {
                this.StartWatchProjectRecursive(project, null);
            }
            // Queues a refresh directly, without the symbol-path update and timer cancellation
            // that ScheduleRefresh performs.
            ThreadPool.QueueUserWorkItem(this.RefreshCallback);
        }

        [ExceptionHandler]
        private void OnBuildDone(vsBuildScope scope, vsBuildAction action)
        {
            Trace.TraceInformation("Build done: scope={0}, action={1}", scope, action);
            this.isBuilding = false;
            this.ScheduleRefresh();
        }

        [ExceptionHandler]
        private void OnBuildBegin(vsBuildScope scope, vsBuildAction action)
        {
            Trace.TraceInformation("Build begin: scope={0}, action={1}", scope, action);
            // Any pending delayed refresh is cancelled, and with isBuilding set none can be
            // re-armed until the build ends.
            this.DisableTimer();
            this.isBuilding = true;
        }

        [RequireGuiThread]
        public void ScheduleRefresh()
        {
            Trace.TraceInformation("Scheduling symbol refresh,");
            // Cancels any pending timer refresh because an immediate one is queued below.
            this.DisableTimer();
            foreach (var projectWatchers in this.projectWatchers.Values)
            {
                // Each watcher updates its symbol path before the load, so the refresh reads from
                // the current location.
                projectWatchers.UpdateSymbolPath();
            }
            ThreadPool.QueueUserWorkItem(this.RefreshCallback);
        }

        [ExceptionHandler]
        private void RefreshCallback(object state)
        {
            // Test-and-set under a lock so only one pool thread enters RefreshImpl; others return
            // at once instead of waiting.
            lock (this)
            {
                if (this.refreshing)
                {
                    Trace.TraceInformation("Skipping refresh because another thread is already refreshing.");
                    return;
                }

                this.refreshing = true;
            }

            this.DisableTimer();

            Trace.TraceInformation("Starting SolutionWatcher.RefreshImpl");
            try
            {
                this.RefreshImpl();
            }
            finally
            {
                // Reset in finally so an exception from RefreshImpl does not block every later
                // refresh.
                this.refreshing = false;
                Trace.TraceInformation("Ending SolutionWatcher.RefreshImpl");
            }
        }

        private static string GetProjectAssemblyName(Project project)
        {
            // Reads the AssemblyName project property; its value is the key used by
            // projectWatchers.
            return (string)project.Properties.Item("AssemblyName").Value;
        }

        private void StartWatchProjectRecursive(Project project, List<string> projectsInSolution)
        {
            // This GUID is the kind mapped to "Solution Folder" above; folders have no assembly
            // and are only walked for the projects they contain.
            if ("{66A26720-8FB5-11D2-AA7E-00C04F688DDE}".Equals(project.Kind, StringComparison.InvariantCultureIgnoreCase))
            {
                Trace.TraceInformation("Entering solution folder '{0}'.", project.Name);
                foreach (ProjectItem item in project.ProjectItems)
                {
                    // Folder items that are not projects, such as loose files, give null here and
                    // are skipped.
                    Project subProject = item.Object as Project;
                    if (subProject != null)
                    {
                        this.StartWatchProjectRecursive(subProject, projectsInSolution);
                    }
                }

                Trace.TraceInformation("Leaving solution folder '{0}'.", project.Name);
            }
            else
            {
                Trace.TraceInformation("Inspecting project '{0}'.", project.Name);
                if (!SolutionWatcher.IsProjectSupported(project))
                {
                    Trace.TraceInformation("Project '{0}', of kind '{1}', is not supported. Skipping it.", project.Name,
                                           FormatProjectKind(project));
                    return;
                }

                string assemblyName = SolutionWatcher.GetProjectAssemblyName(project);

                // With no assembly name there is no dictionary key, so the project is skipped
                // rather than added under an empty key.
                if (String.IsNullOrEmpty(assemblyName))
                {
                    Trace.TraceWarning("Error with project '{0}': cannot retrieve assembly name.", project.Name);
                    return;
                }

                // Dictionary.Add throws on a duplicate key, so projects already watched keep their
                // existing watcher.
                if (!this.projectWatchers.ContainsKey(assemblyName))
                {
                    this.StartWatchProject(assemblyName, project);
                }

                if (projectsInSolution != null)
                {
                    // Names are stored lowercased so SynchronizeProjectList's prune step ignores
                    // case; for example "MyApp" is stored as "myapp" and matches a watcher whose
                    // AssemblyName is "MYAPP".
                    projectsInSolution.Add(assemblyName.ToLowerInvariant());
                }
            }
        }

        [RequireGuiThread]
        public void SynchronizeProjectList()
        {
            Trace.TraceInformation("Synchronizing project list.");
            try
            {
                var projectsInSolution = new List<string>(this.dte.Solution.Projects.Count);

                lock (this.projectWatchers)
                {
                    foreach (Project project in this.dte.Solution.Projects)
                    {
                        this.StartWatchProjectRecursive(project, projectsInSolution);
                    }


                    // The values are copied because StopWatchProject removes entries, and removing
                    // while enumerating the dictionary itself would throw.
                    List<ProjectWatcher> projectWatchers = new List<ProjectWatcher>(this.projectWatchers.Values);

                    foreach (ProjectWatcher projectWatcher in projectWatchers)
                    {
                        // Any watcher whose assembly was not found in the walk above belongs to a
                        // project no longer in the solution and is stopped.
                        if (!projectsInSolution.Contains(projectWatcher.AssemblyName.ToLowerInvariant()))
                        {
                            this.StopWatchProject(projectWatcher);
                        }
                    }
                }
            }
            finally
            {
                Trace.TraceInformation("Synchronizing project list: done.");
            }
        }

        private void StartWatchProject(string assemblyName, Project project)
        {
            Trace.TraceInformation("Detected new project: {0}.", project.Name);
            ProjectWatcher projectWatcher = new ProjectWatcher(assemblyName, project, this.solutionInfo);
            // Add throws if the name is already present; callers check ContainsKey under the
            // dictionary lock first.
            this.projectWatchers.Add(assemblyName, projectWatcher);
            projectWatcher.Dirty += this.OnProjectDirty;
        }

        private void StopWatchProject(ProjectWatcher projectWatcher)
        {
            Trace.TraceInformation("Removed project: {0}.", projectWatcher.AssemblyName);
            // The handler is detached before disposal so a late Dirty event from this watcher
            // cannot re-arm the timer.
            projectWatcher.Dirty -= this.OnProjectDirty;
            projectWatcher.Dispose();
            this.projectWatchers.Remove(projectWatcher.AssemblyName);
            // Marks a change so the next refresh raises the update even if no remaining watcher
            // reports one.
            this.isDirty = true;
        }

        private void RefreshImpl()
        {
            ProjectWatcher[] projectWatchers;

            lock (this.projectWatchers)
            {
                // A snapshot is taken under the lock so the slow Load calls below run without
                // holding it, while watchers can still be added or removed.
                projectWatchers = new ProjectWatcher[this.projectWatchers.Count];
                this.projectWatchers.Values.CopyTo(projectWatchers, 0);
            }

            Trace.TraceInformation("RefreshImpl: {0} project(s) loaded.", projectWatchers.Length);

            foreach (ProjectWatcher projectWatcher in projectWatchers)
            {
                try
                {
                    // OR-assignment keeps isDirty true once any watcher reports a change; a later
                    // false result cannot clear it.
                    this.isDirty |= projectWatcher.Load();
                }
                catch (Exception e)
                {
                    // Only I/O and access errors become a high-priority Error List task; any other
                    // exception is caught and dropped, and the loop goes on to the next watcher.
                    if (e is System.IO.IOException || e is UnauthorizedAccessException)
                    {
                        VsPackage.Instance.AddTask(new Microsoft.VisualStudio.Shell.Task
                                                       {
                                                           Category = Microsoft.VisualStudio.Shell.TaskCategory.BuildCompile,
                                                           Priority = Microsoft.VisualStudio.Shell.TaskPriority.High,
                                                           Text = "Error loading PostSharp symbol file: " + e.Message
                                                       });
                    }
                }
            }

            if (this.isDirty)
            {
                this.solutionInfo.FireUpdated();
                // Cleared only after the update is raised, so a change seen during this pass is
                // reported once.
                this.isDirty = false;
            }
            else
            {
                Trace.TraceInformation("RefreshImpl: no UI refresh required.");
            }
        }

        private void EnableTimer()
        {
            if (this.isBuilding)
            {
                Trace.TraceInformation("Don't enable SolutionWatcher timer because we are in a build.");
                return;
            }

            // A delay of zero turns automatic reloading off entirely; the timer is neither created
            // nor re-armed.
            if (this.generalOptions.DelayAfterSymbolFileChanged == 0)
            {
                Trace.TraceInformation("Do not reload files because the feature has been disabled in options.");
                return;
            }

            lock (this.timerSync)
            {
                if (this.timer == null)
                {
                    Trace.TraceInformation("Enabling SolutionWatcher timer.");
                    this.timer = new Timer(this.OnTimerElapsed);
                }
                else
                {
                    Trace.TraceInformation("Reprogramming SolutionWatcher timer.");
                }

                // Arms a single shot; for example a delay of 5 gives 5000 ms, and a period of -1
                // means no repeat. Calling this again before it fires pushes the shot back, so
                // bursts of Dirty events cause one reload.
                this.timer.Change(1000*this.generalOptions.DelayAfterSymbolFileChanged, -1);
            }
        }

        private void OnTimerElapsed(object state)
        {
            // Calls RefreshImpl straight on the timer thread rather than through RefreshCallback.
            this.RefreshImpl();
        }

        private void DisableTimer()
        {
            lock (this.timerSync)
            {
                if (this.timer != null)
                {
                    Trace.TraceInformation("Disabling SolutionWatcher timer.");
                    // Disposing instead of pausing means EnableTimer builds a fresh timer next
                    // time, since timer is reset to null.
                    this.timer.Dispose();
                    this.timer = null;
                }
            }
        }

        /// <summary>
        /// A watcher reporting a change only arms the delayed refresh; the reload happens when the
        /// timer fires.
        /// </summary>
        private void OnProjectDirty(object sender, EventArgs e)
        {
            this.EnableTimer();
        }

        public void Dispose()
        {
            DisableTimer();

            lock (this)
            {
                foreach (ProjectWatcher projectWatcher in this.projectWatchers.Values)
                {
                    // Each watcher is disposed before the dictionary is cleared, so none outlives
                    // this object.
                    projectWatcher.Dispose();
                }

                this.projectWatchers.Clear();
            }
        }


        public Project FindProject(DeclarationInfo declaration)
        {
            // Looks up by the declaration's assembly FullName, so a match needs that string to
            // equal the AssemblyName key exactly as stored.
            return this.FindProject(declaration.Assembly.FullName);
        }

        private Project FindProject(string name)
        {
            ProjectWatcher projectWatcher;
            // Returns null rather than throwing when no watcher is registered under the name;
            // callers must check.
            if (!this.projectWatchers.TryGetValue(name, out projectWatcher))
            {
                Trace.TraceWarning("No project corresponds to assembly name '{0}'.", name);
                return null;
            }

            return projectWatcher.Project;
        }

        [ExceptionHandler]
        int IVsSolutionEvents.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            // Returns 0 (S_OK) and does nothing; project changes are handled through the DTE
            // project events and solution open and close instead.
            return 0;
        }

        int IVsSolutionEvents.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            // Leaves pfCancel unchanged, so the close is never vetoed.
            return 0;
        }

        int IVsSolutionEvents.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            return 0;
        }

        [ExceptionHandler]
        int IVsSolutionEvents.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            return 0;
        }

        int IVsSolutionEvents.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            // Leaves pfCancel unchanged, so the unload is never vetoed.
            return 0;
        }

        int IVsSolutionEvents.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            return 0;
        }


        int IVsSolutionEvents.OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            Trace.TraceInformation("Solution opened.");
            // Builds the watcher set before refreshing, so the refresh loads every project of the
            // newly opened solution.
            this.SynchronizeProjectList();
            this.ScheduleRefresh();
            // SolutionOpened is raised only after synchronization and refresh scheduling, when the
            // watcher set already matches the solution.
            if (this.SolutionOpened != null) this.SolutionOpened(this, EventArgs.Empty);
            return 0;
        }

        int IVsSolutionEvents.OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            return 0;
        }

        int IVsSolutionEvents.OnBeforeCloseSolution(object pUnkReserved)
        {
            return 0;
        }

        int IVsSolutionEvents.OnAfterCloseSolution(object pUnkReserved)
        {
            Trace.TraceInformation("Solution closed.");
            // Re-synchronizing after close stops the watchers of projects no longer listed, and
            // the refresh then raises the update so consumers drop their symbols.
            this.SynchronizeProjectList();
            this.ScheduleRefresh();
            return 0;
        }
    }


    /// <summary>
    /// Marked serializable with the matching protected constructor below, so the exception can
    /// cross serialization boundaries.
    /// </summary>
    [Serializable]
    class SymbolFileException : Exception
    {
        public SymbolFileException()
        {
        }

        public SymbolFileException(string message) : base(message)
        {
        }

        public SymbolFileException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Serialization constructor used to rebuild the exception from SerializationInfo; it adds
        /// no fields of its own to restore.
        /// </summary>
        protected SymbolFileException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
