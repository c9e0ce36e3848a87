/*
 * Tracks the projects of the open Visual Studio solution and keeps one ProjectWatcher for each
 * supported project, keyed by assembly name. IDE notifications about projects, builds, solution
 * open and close, and background loading either restart, pause or force one shared
 * QuietPeriodTimer. This lets a burst of changes be handled by a single refresh pass. A refresh
 * pass does three things in order: it reconciles the watcher dictionary with the solution's
 * project tree, updates each watcher's symbol path, and asks each watcher to schedule a symbol
 * load through the shared SolutionParserActor. The isDirty flag collects whether anything changed,
 * and the actor-queue-empty handler turns it into one SolutionInfo.FireUpdated call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View;
using SolutionInfo = PostSharp.VisualStudio.Model.Aspects.SolutionInfo;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.DataSources
{
    /// <summary>
    /// Exported under both IModelService and IPackageExtensionService. ThreadAffine ties the object
    /// to its owning thread, which is why handlers that can be raised elsewhere carry Dispatched.
    /// </summary>
    [Export(typeof(IModelService))]
    [Export(typeof(IPackageExtensionService))]
    [ThreadAffine]
    internal sealed class SolutionWatcher :
        IPackageExtensionService,
        IVsSolutionEvents,
        IVsSolutionEvents2,
        IModelService,
        IVsSolutionLoadEvents,
        IVsUpdateSolutionEvents
    {
        /// <summary>
        /// Project.Kind value that StartWatchProjectRecursive treats as a solution folder. The
        /// comparison ignores case, so the letter case of the GUID in Kind does not matter.
        /// </summary>
        private const string solutionFolderProjectKind = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";
        /// <summary>
        /// Lookup ignores case, so "Foo" and "foo" share one entry. Entries are added only by
        /// StartWatchProject and removed by StopWatchProject or Dispose. Child marks these watchers
        /// as owned by this object in the PostSharp aggregation model.
        /// </summary>
        [Child]
        private readonly AdvisableDictionary<string, ProjectWatcher> projectWatchers = new AdvisableDictionary<string, ProjectWatcher>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Exposed through Solution. It is reset when a solution opens and told to fire Updated
        /// from OnChangesCompleted.
        /// </summary>
        [Reference]
        private SolutionInfo solutionInfo = new SolutionInfo();

        [Import, Reference]
        private SVsServiceProvider serviceProvider;

        /// <summary>
        /// Set by StopWatchProject and OnProjectRemoved, and OR-ed with ScheduleLoad results in
        /// RefreshImpl. OnChangesCompleted reads and clears it, so many changes between two
        /// queue-empty notifications produce one UI update.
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

        [Import, Reference]
        private IOptionsService optionsService;

        [Import, Reference]
        private ILanguageAdapterFactory languageAdapterFactory;

        [Reference]
        private DTE2 dte;

        /// <summary>
        /// Passed to every ProjectWatcher that StartWatchProject creates. StopWatchProject calls
        /// Unload on it with the watcher's assembly name.
        /// </summary>
        [Reference]
        private SolutionParserActor solutionParserActor;

        /// <summary>
        /// Provides information about the current solution.
        /// </summary>
        public SolutionInfo Solution
        {
            get { return this.solutionInfo; }
        }

        /// <summary>
        /// Shared scheduling point for refresh work. Refresh and OnProjectDirty restart it, build
        /// and load events hold Pause cookies on it, and several events call ForceNow.
        /// OnOptionsChanged sets its Delay.
        /// </summary>
        [Reference]
        QuietPeriodTimer quietPeriodTimer;

        /// <summary>
        /// Does not patch a single entry. Instead it resynchronizes the whole list, which stops
        /// watchers whose assembly name vanished and adds watchers for new names, and then
        /// schedules a refresh. Exceptions are only traced.
        /// </summary>
        private void OnProjectRenamed( Project project, string oldname )
        {
            try
            {
                TraceUtility.TraceInformation( "Project renamed: {0} -> {1}.", oldname, project.GetNameSafe() ?? "null" );
                this.SynchronizeProjectList();
                this.Refresh();
            }
            catch ( Exception exception )
            {
                TraceUtility.TraceWarning( "Cannot handle project rename: {0}", exception.Message );
                TraceUtility.TraceInformation( "{0}: {1}{2}{3}", exception.GetType().FullName, exception.Message, Environment.NewLine, exception.StackTrace );
            }
        }

        /// <summary>
        /// Looks the project up by assembly name. A null name only produces a warning, and an
        /// unwatched name is ignored. The watcher is stopped before ProjectRemoved is raised, so
        /// listeners see it already gone from projectWatchers, while projectWatcher.Project still
        /// gives them the project object.
        /// </summary>
        private void OnProjectRemoved( Project project )
        {
            try
            {
                TraceUtility.TraceInformation( "Project removed." );

                if ( this.languageAdapterFactory.IsProjectSupported( project ) )
                {
                    ProjectWatcher projectWatcher;
                    if ( this.languageAdapterFactory.IsProjectSupported( project ) )
                    {
                        string assemblyName = project.GetAssemblyName();

                        if ( assemblyName == null )
                        {
                            TraceUtility.TraceWarning( "Project {0} has null assembly name.", project.GetUniqueNameSafe() ?? "null" );
                        }
                        else
                        {
                            if ( this.projectWatchers.TryGetValue( assemblyName, out projectWatcher ) )
                            {
                                this.StopWatchProject( projectWatcher );
                                this.ProjectRemoved?.Invoke( this, new ProjectEventArgs( projectWatcher.Project ) );
                                this.isDirty = true;
                                this.Refresh();
                            }
                        }
                    }
                }
            }
            catch ( Exception exception )
            {
                TraceUtility.TraceWarning( "Cannot handle project removal: {0}", exception.Message );
                TraceUtility.TraceInformation( "{0}: {1}{2}{3}", exception.GetType().FullName, exception.Message, Environment.NewLine, exception.StackTrace );
            }
        }

        
        /// <summary>
        /// Unlike SynchronizeProjectList, passes notify as true, so ProjectAdded is raised for each
        /// new watcher the recursion creates. Assembly names that are already watched add nothing.
        /// </summary>
        private void OnProjectAdded( Project project )
        {
            try
            {
                TraceUtility.TraceInformation( "Project added: {0}, kind: {1}.", project.GetUniqueNameSafe() ?? "null", this.languageAdapterFactory.FormatProjectKind( project ) );

                if ( this.languageAdapterFactory.IsProjectSupported( project ) )
                {
                    this.StartWatchProjectRecursive( project, true );
                    this.Refresh();
                }
            }
            catch ( Exception exception )
            {
                TraceUtility.TraceWarning( "Cannot handle project addition: {0}", exception.Message );
                TraceUtility.TraceInformation( "{0}: {1}{2}{3}", exception.GetType().FullName, exception.Message, Environment.NewLine, exception.StackTrace );
            }
        }


        /// <summary>
        /// Holds the pause taken in OnBuildBegin until OnBuildDone disposes it, keeping the timer
        /// paused for the length of the build.
        /// </summary>
        QuietPeriodTimer.PauseCookie buildPendingCookie;

        /// <summary>
        /// Releases the build pause and then forces the timer, in that order, so the refresh
        /// follows the build without a further quiet period.
        /// </summary>
        private void OnBuildDone( vsBuildScope scope, vsBuildAction action )
        {
            try
            {
                TraceUtility.TraceInformation( "Build done: scope={0}, action={1}", scope, action );
                this.buildPendingCookie.Dispose();
                this.quietPeriodTimer.ForceNow();
            }
            catch ( Exception exception )
            {
                TraceUtility.TraceWarning( "Cannot handle build done: {0}", exception.Message );
                TraceUtility.TraceInformation( "{0}: {1}{2}{3}", exception.GetType().FullName, exception.Message, Environment.NewLine, exception.StackTrace );
            }
        }

        private void OnBuildBegin( vsBuildScope scope, vsBuildAction action )
        {
            try
            {
                TraceUtility.TraceInformation( "Build begin: scope={0}, action={1}", scope, action );
                this.buildPendingCookie = this.quietPeriodTimer.Pause();
            }
            catch ( Exception exception )
            {
                TraceUtility.TraceWarning( "Cannot handle build begin: {0}", exception.Message );
                TraceUtility.TraceInformation( "{0}: {1}{2}{3}", exception.GetType().FullName, exception.Message, Environment.NewLine, exception.StackTrace );
            }
        }

        /// <summary>
        /// Schedules a solution refresh event.
        /// </summary>
        public void Refresh()
        {
            // Does no refresh work itself. It only restarts the timer, so many calls in a burst
            // can lead to one pass.
            this.quietPeriodTimer.Restart();
        }

        /// <summary>
        /// Holds a timer pause for the whole pass; the using block releases it even when an
        /// exception escapes. The project list is synchronized first so the loops cover exactly the
        /// current watchers. Every symbol path is updated before any load is scheduled.
        /// </summary>
        [Dispatched]
        private void RefreshImpl( object sender, EventArgs args )
        {
            TraceUtility.TraceInformation( "Scheduling symbol refresh." );
            using ( var pauseCookie = this.quietPeriodTimer.Pause() )
            {
                this.SynchronizeProjectList();

                foreach ( var projectWatcher in this.projectWatchers.Values )
                {
                    projectWatcher.UpdateSymbolPath();
                }

                // IO and access errors on one watcher are traced, and the loop goes on to the next
                // watcher. Any other exception leaves the pass. Because isDirty is OR-ed, a
                // watcher returning false never clears a flag that another watcher set.
                foreach ( ProjectWatcher projectWatcher in this.projectWatchers.Values )
                {
                    try
                    {
                        isDirty |= projectWatcher.ScheduleLoad();
                    }
                    catch ( Exception exception )
                    {
                        if ( exception is IOException || exception is UnauthorizedAccessException )
                        {
                            TraceUtility.TraceError( "Error loading PostSharp symbol file: " + exception.Message );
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
        /// Used for a single added project outside a full sync. No name list is collected, and
        /// changesCount is a local that is thrown away.
        /// </summary>
        private void StartWatchProjectRecursive( Project project, bool notify )
        {
            var changesCount = 0;
            this.StartWatchProjectRecursive( project, null, ref changesCount, notify );
        }

        /// <summary>
        /// Solution folders are never handed to the language adapter. Their items whose Object is a
        /// Project are visited recursively, and file items are skipped. For a real project,
        /// unsupported kinds and empty assembly names are skipped and not recorded. A new name gets
        /// a watcher and bumps changesCount; an existing one is left untouched. Each accepted name
        /// is added in lower case to projectsInSolution when a list is given.
        /// </summary>
        private void StartWatchProjectRecursive( Project project, List<string> projectsInSolution, ref int changesCount, bool notify )
        {
            if ( StringComparer.InvariantCultureIgnoreCase.Equals( project.Kind, solutionFolderProjectKind ) )
            {
                TraceUtility.TraceInformation( "Entering solution folder '{0}'.", project.GetNameSafe() ?? "null" );

                // We will not call the adapter.
                foreach ( ProjectItem item in project.ProjectItems )
                {
                    // item.Object may be Project (if item is in fact a project) or a File.
                    Project subProject = item.Object as Project;
                    if (subProject != null)
		            {
		                this.StartWatchProjectRecursive(subProject, projectsInSolution, ref changesCount, notify);
		            }
                }
                TraceUtility.TraceInformation( "Leaving solution folder '{0}'.", project.GetNameSafe() ?? "null" );
            }
            else
            {
                TraceUtility.TraceInformation( "Inspecting project '{0}'.", project.GetNameSafe() ?? "null" );

                if ( !this.languageAdapterFactory.IsProjectSupported( project ) )
                {
                    TraceUtility.TraceInformation( "Project '{0}', of kind '{1}', is not supported. Skipping it.", project.GetNameSafe() ?? "null", this.languageAdapterFactory.FormatProjectKind( project ) );
                    return;
                }

                string assemblyName = project.GetAssemblyName();
                if ( string.IsNullOrEmpty( assemblyName ) )
                {
                    TraceUtility.TraceWarning( "Error with project '{0}': cannot retrieve assembly name.", project.GetUniqueNameSafe() ?? "null" );
                    return;
                }

                if ( !this.projectWatchers.ContainsKey( assemblyName ) )
                {
                    changesCount++;
                    this.StartWatchProject( assemblyName, project );
                    if (notify)
                        this.ProjectAdded?.Invoke(this, new ProjectEventArgs(project));
                }

                projectsInSolution?.Add( assemblyName.ToLowerInvariant() );
            }
        }

        /// <summary>
        /// Reconciles in two phases. First it walks the tree, adding watchers and collecting names;
        /// then it stops watchers whose name was not seen. Example: watchers exist for A and C, and
        /// the solution holds A plus folder F containing B. B is added (1 change), C is stopped (2
        /// changes), and ProjectCollectionChanged reports A and B. ProjectAdded is not raised here.
        /// </summary>
        public void SynchronizeProjectList()
        {
            TraceUtility.TraceInformation( "Synchronizing project list." );
            int changesCount = 0;
            try
            {
                List<string> projectNamesInSolution = new List<string>( this.dte.Solution.Projects.Count );

                foreach ( Project project in this.dte.Solution.Projects )
                {
                    this.StartWatchProjectRecursive( project, projectNamesInSolution, ref changesCount, false );
                }

                // Iterates a copy because StopWatchProject removes entries from projectWatchers
                // during the loop. Names are lowered before comparison to match how they were
                // collected.
                foreach ( ProjectWatcher projectWatcher in new List<ProjectWatcher>( this.projectWatchers.Values ) )
                {
                    if ( !projectNamesInSolution.Contains( projectWatcher.AssemblyName.ToLowerInvariant() ) )
                    {
                        changesCount++;
                        this.StopWatchProject( projectWatcher );
                    }
                }
            }
            finally
            {
                // Traced in finally, so a partial count is logged if the walk throws. In that case
                // the collection event below is skipped.
                TraceUtility.TraceInformation( "Synchronizing project list: done. {0} change(s) done.", changesCount );
            }

            // Raised after every completed sync, even with zero changes, and carries a snapshot of
            // all watched projects.
            var projectWatchersList = new List<ProjectWatcher>(this.projectWatchers.Values);
            var projectList = new List<Project>(projectWatchersList.Count);

            foreach (var projectWatcher in projectWatchersList)
            {
                projectList.Add( projectWatcher.Project );
            }

            this.ProjectCollectionChanged?.Invoke( this, new ProjectCollectionEventArgs( projectList ) );
        }

        /// <summary>
        /// Callers check ContainsKey first, so each assembly name gets at most one watcher.
        /// Subscribing to Dirty lets changes reported by the watcher restart the timer.
        /// </summary>
        private void StartWatchProject( string assemblyName, Project project )
        {
            TraceUtility.TraceInformation( "Detected new project: {0}.", project.GetNameSafe() ?? "null" );
            ProjectWatcher projectWatcher = new ProjectWatcher( assemblyName, project, this.solutionParserActor );
            this.projectWatchers.Add( assemblyName, projectWatcher );
            projectWatcher.Dirty += this.OnProjectDirty;
        }

        /// <summary>
        /// Unsubscribes before disposing, so the disposed watcher can no longer restart the timer.
        /// It then unloads the assembly from the actor, removes the entry, and marks the model
        /// dirty.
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

        /// <summary>
        /// Dispatched, so a Dirty event raised on another thread reaches the timer on this object's
        /// thread.
        /// </summary>
        [Dispatched]
        private void OnProjectDirty( object sender, EventArgs e )
        {
            this.quietPeriodTimer.Restart();
        }

        /// <summary>
        /// Disposes the timer first, then each watcher, and finally empties the dictionary.
        /// </summary>
        public void Dispose()
        {
            this.quietPeriodTimer.Dispose();

            foreach ( ProjectWatcher projectWatcher in this.projectWatchers.Values )
            {
                projectWatcher.Dispose();
            }

            this.projectWatchers.Clear();
        }

        [Dispatched]
        private void OnOptionsChanged( object sender, EventArgs e )
        {
            // The option is in seconds; for example, a value of 2 gives a 2 s Delay. Only Delay
            // changes here, and no restart is requested.
            this.quietPeriodTimer.Delay = TimeSpan.FromSeconds( this.optionsService.AdvancedOptions.DelayAfterSymbolFileChanged );
        }

        [Dispatched]
        private void OnActorQueueEmpty( object sender, EventArgs e )
        {
            this.OnChangesCompleted();
        }
        
        /// <summary>
        /// Raises FireUpdated only if something marked the model dirty since the last call, and
        /// clears the flag after raising it.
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
        /// Uses declaration.Assembly.FullName as the key into the dictionary that StartWatchProject
        /// fills with project assembly names. Only a value equal to a watched name, ignoring case,
        /// is found; otherwise the result is null and a warning is traced.
        /// </summary>
        public Project FindProject( DeclarationInfo declaration )
        {
            return this.FindProject( declaration.Assembly.FullName );
        }

        private Project FindProject( string name)
        {
            ProjectWatcher projectWatcher;
            if ( !this.projectWatchers.TryGetValue( name, out projectWatcher ) )
            {
                TraceUtility.TraceWarning( "No project corresponds to assembly name '{0}'.", name );
                return null;
            }
            return projectWatcher.Project;
        }


        /// <summary>
        /// In this IVsSolutionEvents set, only OnAfterLoadProject, OnBeforeUnloadProject and
        /// OnAfterCloseSolution do work. The other callbacks trace and return S_OK.
        /// </summary>
        int IVsSolutionEvents.OnAfterOpenProject( IVsHierarchy pHierarchy,int fAdded )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterOpenProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseProject( IVsHierarchy pHierarchy,int fRemoving,ref int pfCancel )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnQueryCloseProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseProject( IVsHierarchy pHierarchy, int fRemoved )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeCloseProject (event ignored)" );
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Schedules a refresh instead of inspecting the hierarchy, so the next sync picks up the
        /// loaded project. Exceptions are traced and S_OK is still returned, so no failure code
        /// reaches the IDE.
        /// </summary>
        int IVsSolutionEvents.OnAfterLoadProject( IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy )
        {
            try
            {
                TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterLoadProject" );
                this.Refresh();
                return VSConstants.S_OK;
            }
            catch ( Exception exception )
            {
                TraceUtility.TraceWarning( "{0}: An exception occured: {1}.{2}", MethodInfo.GetCurrentMethod().Name, exception.Message, exception.StackTrace );
                return VSConstants.S_OK;
            }
        }

        int IVsSolutionEvents.OnQueryUnloadProject( IVsHierarchy pRealHierarchy,ref int pfCancel )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnQueryUnloadProject (event ignored)" );
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Also only schedules a refresh. The unloaded project drops out at the next sync once it
        /// no longer appears in the tree.
        /// </summary>
        int IVsSolutionEvents.OnBeforeUnloadProject( IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy )
        {
            try
            {
                TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeUnloadProject" );
                this.Refresh();
                return VSConstants.S_OK;
            }
            catch ( Exception exception )
            {
                TraceUtility.TraceWarning( "{0}: An exception occured: {1}.{2}", MethodInfo.GetCurrentMethod().Name, exception.Message, exception.StackTrace );
                return VSConstants.S_OK;
            }
        }

        int IVsSolutionEvents.OnAfterOpenSolution( object pUnkReserved, int fNewSolution )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterOpenSolution (event ignored)" );
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Raised from IVsSolutionEvents2.OnAfterOpenSolution, after the model is reset and the
        /// timer forced.
        /// </summary>
        public event EventHandler SolutionOpened;

        /// <summary>
        /// Raised from IVsSolutionEvents.OnAfterCloseSolution, after a refresh has been scheduled.
        /// </summary>
        public event EventHandler SolutionClosed;

        /// <summary>
        /// Raised only on the OnProjectAdded path; SynchronizeProjectList adds watchers silently.
        /// </summary>
        public event EventHandler<ProjectEventArgs> ProjectAdded;

        /// <summary>
        /// Raised only from OnProjectRemoved, after the watcher has already been stopped.
        /// </summary>
        public event EventHandler<ProjectEventArgs> ProjectRemoved;

        /// <summary>
        /// Raised at the end of each SynchronizeProjectList that finishes without throwing.
        /// </summary>
        public event EventHandler<ProjectCollectionEventArgs> ProjectCollectionChanged;

        int IVsSolutionEvents.OnQueryCloseSolution( object pUnkReserved,ref int pfCancel )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnQueryCloseSolution (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseSolution( object pUnkReserved )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeCloseSolution (event ignored)" );
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Refresh comes before SolutionClosed, so the pass that drops the closed projects is
        /// already scheduled when listeners run.
        /// </summary>
        int IVsSolutionEvents.OnAfterCloseSolution( object pUnkReserved )
        {
            try
            {
                TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterCloseSolution" );
                this.Refresh();
                this.SolutionClosed?.Invoke( this, EventArgs.Empty );
                return VSConstants.S_OK;
            }
            catch ( Exception exception )
            {
                TraceUtility.TraceWarning( "{0}: An exception occured: {1}.{2}", MethodInfo.GetCurrentMethod().Name, exception.Message, exception.StackTrace );
                return VSConstants.S_OK;
            }
        }

        /// <summary>
        /// In the IVsSolutionEvents2 set, every callback only traces and returns S_OK, except
        /// OnAfterOpenSolution.
        /// </summary>
        int IVsSolutionEvents2.OnAfterOpenProject( IVsHierarchy pHierarchy, int fAdded )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterOpenProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnQueryCloseProject( IVsHierarchy pHierarchy,int fRemoving,ref int pfCancel )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnQueryCloseProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnBeforeCloseProject( IVsHierarchy pHierarchy, int fRemoved )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeCloseProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2 .OnAfterLoadProject( IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterLoadProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2 .OnQueryUnloadProject( IVsHierarchy pRealHierarchy,ref int pfCancel )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnQueryUnloadProject (event ignored)" );
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnBeforeUnloadProject( IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy )
        {
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeUnloadProject (event ignored)" );
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Clears the solution model, then forces the timer so the new solution is synchronized
        /// without a quiet period, then raises SolutionOpened.
        /// </summary>
        int IVsSolutionEvents2.OnAfterOpenSolution( object pUnkReserved, int fNewSolution )
        {
            try
            {
                TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterCloseSolution" );
                this.solutionInfo.Reset();
                this.quietPeriodTimer.ForceNow();
                this.SolutionOpened?.Invoke( this, EventArgs.Empty );
                return VSConstants.S_OK;
            }
            catch ( Exception exception )
            {
                TraceUtility.TraceWarning( "{0}: An exception occured: {1}.{2}", MethodInfo.GetCurrentMethod().Name, exception.Message, exception.StackTrace );
                return VSConstants.S_OK;
            }
        }

        int IVsSolutionEvents2.OnQueryCloseSolution( object pUnkReserved,ref int pfCancel )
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

        /// <summary>
        /// Pause taken when background solution loading begins and released in
        /// OnAfterBackgroundSolutionLoadComplete.
        /// </summary>
        QuietPeriodTimer.PauseCookie solutionBackgroundLoadPendingCookie;

        int IVsSolutionLoadEvents.OnBeforeBackgroundSolutionLoadBegins()
        {
            try
            {
                TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeBackgroundSolutionLoadBegins" );
                this.solutionBackgroundLoadPendingCookie = this.quietPeriodTimer.Pause();
                return VSConstants.S_OK;
            }
            catch ( Exception exception )
            {
                TraceUtility.TraceWarning( "{0}: An exception occured: {1}.{2}", MethodInfo.GetCurrentMethod().Name, exception.Message, exception.StackTrace );
                return VSConstants.S_OK;
            }
        }

        /// <summary>
        /// The out parameter must be assigned; false asks that project batches not be put off to
        /// the next idle time.
        /// </summary>
        int IVsSolutionLoadEvents.OnQueryBackgroundLoadProjectBatch( out bool pfShouldDelayLoadToNextIdle )
        {
            pfShouldDelayLoadToNextIdle = false;
            TraceUtility.TraceInformation( "IVsSolutionEvents.OnQueryBackgroundLoadProjectBatch (event ignored)" );
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Pause that spans one project batch, from OnBeforeLoadProjectBatch to
        /// OnAfterLoadProjectBatch.
        /// </summary>
        QuietPeriodTimer.PauseCookie projectBatchLoadPendingCookie;

        int IVsSolutionLoadEvents.OnBeforeLoadProjectBatch( bool fIsBackgroundIdleBatch )
        {
            try
            {
                TraceUtility.TraceInformation( "IVsSolutionEvents.OnBeforeLoadProjectBatch" );
                this.projectBatchLoadPendingCookie = this.quietPeriodTimer.Pause();
                return VSConstants.S_OK;
            }
            catch ( Exception exception )
            {
                TraceUtility.TraceWarning( "{0}: An exception occured: {1}.{2}", MethodInfo.GetCurrentMethod().Name, exception.Message, exception.StackTrace );
                return VSConstants.S_OK;
            }
        }

        /// <summary>
        /// Only releases the batch pause, with no ForceNow. A refresh therefore still waits for the
        /// quiet period or for background load completion.
        /// </summary>
        int IVsSolutionLoadEvents.OnAfterLoadProjectBatch( bool fIsBackgroundIdleBatch )
        {
            try
            {
                TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterLoadProjectBatch" );
                this.projectBatchLoadPendingCookie.Dispose();
                return VSConstants.S_OK;
            }
            catch ( Exception exception )
            {
                TraceUtility.TraceWarning( "{0}: An exception occured: {1}.{2}", MethodInfo.GetCurrentMethod().Name, exception.Message, exception.StackTrace );
                return VSConstants.S_OK;
            }
        }

        /// <summary>
        /// Releases the background-load pause and forces the timer, so the fully loaded solution is
        /// synchronized at once.
        /// </summary>
        int IVsSolutionLoadEvents.OnAfterBackgroundSolutionLoadComplete()
        {
            try
            {
                TraceUtility.TraceInformation( "IVsSolutionEvents.OnAfterBackgroundSolutionLoadComplete" );
                this.solutionBackgroundLoadPendingCookie.Dispose();
                this.quietPeriodTimer.ForceNow();
                return VSConstants.S_OK;
            }
            catch ( Exception exception )
            {
                TraceUtility.TraceWarning( "{0}: An exception occured: {1}.{2}", MethodInfo.GetCurrentMethod().Name, exception.Message, exception.StackTrace );
                return VSConstants.S_OK;
            }
        }

        /// <summary>
        /// These build-update callbacks do nothing. Build timing is handled by OnBuildBegin and
        /// OnBuildDone.
        /// </summary>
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

        /// <summary>
        /// An active configuration change forces the timer instead of restarting it. The following
        /// pass, which includes UpdateSymbolPath for each watcher, then runs without a quiet
        /// period.
        /// </summary>
        int IVsUpdateSolutionEvents.OnActiveProjectCfgChange( IVsHierarchy pIVsHierarchy )
        {
            try
            {
                TraceUtility.TraceInformation( "IVsUpdateSolutionEvents.OnActiveProjectCfgChange" );
                this.quietPeriodTimer.ForceNow();
                return VSConstants.S_OK;
            }
            catch ( Exception exception )
            {
                TraceUtility.TraceWarning( "{0}: An exception occured: {1}.{2}", MethodInfo.GetCurrentMethod().Name, exception.Message, exception.StackTrace );
                return VSConstants.S_OK;
            }
        }

    }
}
