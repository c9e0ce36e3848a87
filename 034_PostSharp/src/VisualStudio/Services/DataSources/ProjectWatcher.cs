/*
 * Keeps one project's active shared-project id and active multi-targeting target id in step with
 * Visual Studio by reacting to hierarchy and shared-assets events. Property-change events re-read
 * a hierarchy property and store a derived id on Project. Other property changes and
 * importing-project events ask the SolutionWatcher to refresh instead. Reading the shared context
 * hierarchy is retried on a two-second timer. Dispose releases the two event cookies, and the
 * remaining hierarchy events are accepted and ignored.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Utils;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [ThreadAffine]
    internal partial class ProjectWatcher : IDisposable, IVsSharedAssetsProjectEvents, IVsHierarchyEvents
    {
        /// <summary>
        /// Cookies for the two event subscriptions, both released in Dispose.
        /// </summary>
        [Child]
        private EventsCookie adviseSharedAssetsProjectEventsCookie;
        [Child]
        private EventsCookie adviseHierarchyEventsCookie;

        /// <summary>
        /// Held by reference, not owned; used for solution-wide refreshes when imports change.
        /// </summary>
        [Reference]
        private readonly SolutionWatcher solutionWatcher;

        /// <summary>
        /// Gets the project info.
        /// </summary>
        [Reference]
        public PsProjectInfo Project { get; }


        /// <summary>
        /// For a shared project, sets ActiveSharedProjectId to the id of the hierarchy currently
        /// chosen as its context; otherwise sets it to the project's own id. count is the number of
        /// retries already made. A failed read at counts 0 through 4 schedules another attempt, so
        /// one lookup gets at most six attempts over about ten seconds.
        /// </summary>
        private void RefreshActiveSharedProject(int count = 0)
        {
            // HierarchyUtilities methods should be called in the main thread.

            if (Project.IsShared)
            {
                if (Microsoft.Internal.VisualStudio.PlatformUI.HierarchyUtilities.TryGetHierarchyProperty((IVsHierarchy)Project.VsHierarchy, (uint)VSConstants.VSITEMID.Root, (int)__VSHPROPID7.VSHPROPID_SharedItemContextHierarchy, out IVsHierarchy activeProjectHierarchy))
                {
                    Project.ActiveSharedProjectId = new PsProjectId(activeProjectHierarchy);
                }
                else
                {
                    // Cleared while the property is missing, so no earlier context hierarchy stays
                    // in place.
                    Project.ActiveSharedProjectId = default;

                    // Property __VSHPROPID7.VSHPROPID_SharedItemContextHierarchy is not guaranteed to exist.
                    // Sometimes it's provided later.

                    if (count < 5)
                    {
                        // The returned task is not awaited, so the retry runs on its own after the
                        // delay.
                        DelayedRefreshActiveSharedProjectAsync(count + 1);
                    }
                }
            }
            else
            {
                Project.ActiveSharedProjectId = Project.Id;
            }
        }

        /// <summary>
        /// Waits two seconds, then repeats the read with the already incremented retry count.
        /// </summary>
        private async Task DelayedRefreshActiveSharedProjectAsync(int count)
        {
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(2));

            RefreshActiveSharedProject(count);
        }

        // This method must be called in the main thread.
        // Resets the Project.ActiveMultiTargetingTargetId property from the VSHPROPID_ActiveIntellisenseProjectContext property.
        private void RefreshActiveMultiTargetingTarget()
        {
            if (Project.IsMultiTargeting)
            {
                // Reset first; every path through this branch ends by assigning a new target id
                // below.
                Project.ActiveMultiTargetingTargetId = default;

                string activeProjectContextFramework;
                string activeProjectContext;

                if (Microsoft.Internal.VisualStudio.PlatformUI.HierarchyUtilities.TryGetHierarchyProperty((IVsHierarchy)Project.VsHierarchy,
                    (uint)VSConstants.VSITEMID.Root, (int)__VSHPROPID8.VSHPROPID_ActiveIntellisenseProjectContext, out activeProjectContext))
                {
                    // activeProjectContext == C:\Source\InheritedSample\InheritedSample_Lib_Composable\InheritedSample_Lib_Composable_Child1.1.bin\Debug\InheritedSample_Lib_Composable_Child1.1.dll(netstandard2.1;ProjectPreludeContext;TargetPreludeContext){21FABA05}
                    int index1 = activeProjectContext.LastIndexOf('(');
                    // The last '{' marks the start of the trailing braced suffix; the framework
                    // list lies between it and the last '('.
                    int index2 = activeProjectContext.LastIndexOf('{');

                    // Requires a '(' after the first character and at least two characters before
                    // '{'. Anything else is treated as unparsable.
                    if (index1 > 0 && index2 > index1 + 2)
                    {
                        // For a value ending in "(a;b;c){1}", the substring runs from just after
                        // '(' to just before '{', giving "a;b;c)". That splits into "a", "b" and
                        // "c)"; the closing parenthesis stays on the last part, which is never
                        // read.
                        string[] framework = activeProjectContext.Substring(index1 + 1, (index2 - index1) - 1).Trim().Split(';');

                        // If Should has 3 string, we want the first string, the framworl for Context.
                        if (framework.Length == 3)
                        {
                            // Condition in order to check if the framework is correct,
                            // In same cases We can find VSHPROPID_ActiveIntellisenseProjectContext property return a different value.
                            activeProjectContextFramework = framework[0];
                            // A framework that is not among the project's targets is replaced by
                            // the first target, with a warning.
                            if (!Project.TargetFrameworks.Contains(activeProjectContextFramework))
                            {
                                string oldTargetFrameworks = activeProjectContextFramework;
                                activeProjectContextFramework = Project.TargetFrameworks[0];
                                TraceUtility.TraceWarning( "VSHPROPID_ActiveIntellisenseProjectContext property '{0}' gave unknown target farmework '{1}'. Defaulting to '{2}'.", activeProjectContext, oldTargetFrameworks, activeProjectContextFramework );
                            }
                        }
                        else
                        {
                            // Any part count other than three falls back to the first target
                            // framework. Every fallback relies on TargetFrameworks holding at
                            // least one entry.
                            activeProjectContextFramework = Project.TargetFrameworks[0];
                            TraceUtility.TraceWarning( "VSHPROPID_ActiveIntellisenseProjectContext property doesn't specify target framework: '{0}' Defaulting to '{1}'.", activeProjectContext, activeProjectContextFramework );
                        }
                    }
                    else
                    {
                       

                        activeProjectContextFramework = Project.TargetFrameworks[0];

                        TraceUtility.TraceWarning( "Cannot parse VSHPROPID_ActiveIntellisenseProjectContext property: '{0}' Defaulting to '{1}'.", activeProjectContext, activeProjectContextFramework );
                    }

                }
                else
                {
                    // The property could not be read at all, so the first target framework is
                    // used.
                    activeProjectContextFramework = Project.TargetFrameworks[0];

                    TraceUtility.TraceWarning("VSHPROPID_ActiveIntellisenseProjectContext property not available. Defaulting to '{0}'.", activeProjectContextFramework);
                }

                Project.ActiveMultiTargetingTargetId = new PsProjectTargetId(Project.Id, activeProjectContextFramework);
            }
            else
            {
                // Projects that are not multi-targeting get a target id with a null framework.
                Project.ActiveMultiTargetingTargetId = new PsProjectTargetId(Project.Id, null);
            }
        }

        /// <summary>
        /// Null-conditional calls let Dispose run even when a cookie was never assigned.
        /// </summary>
        public void Dispose()
        {
            this.adviseSharedAssetsProjectEventsCookie?.Dispose();
            this.adviseHierarchyEventsCookie?.Dispose();

        }

        /// <summary>
        /// Forwards to the solution watcher refresh; returning 0 reports S_OK to the caller.
        /// </summary>
        int IVsSharedAssetsProjectEvents.OnImportingProjectLoaded(IVsHierarchy pLoadedProject)
        {
            this.RefreshImportingProjects();
            return 0;
        }

        // This method may be called from a thread other than the main thread.
        private void RefreshImportingProjects()
        {
            this.solutionWatcher.Refresh(false);
        }

        /// <summary>
        /// Handled like a newly loaded importing project: trace, then a solution-wide refresh.
        /// </summary>
        int IVsSharedAssetsProjectEvents.OnImportingProjectRemovedOrUnloaded(Guid removedOrUnloadedProjectGuid)
        {
            TraceUtility.TraceInformation("OnImportingProjectRemovedOrUnloaded(VSHPROPID_SharedItemsImportFullPaths) for {0}", this.Project.Name);
   
            this.solutionWatcher.Refresh(false);
            return 0;
        }


        /// <summary>
        /// The item-level hierarchy events below need no action here and only report S_OK.
        /// </summary>
        int IVsHierarchyEvents.OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
        {
            return 0;
        }

        int IVsHierarchyEvents.OnItemsAppended(uint itemidParent)
        {
            return 0;
        }

        int IVsHierarchyEvents.OnItemDeleted(uint itemid)
        {
            return 0;
        }

        int IVsHierarchyEvents.OnInvalidateItems(uint itemidParent)
        {

            return 0;
        }


        int IVsHierarchyEvents.OnInvalidateIcon(IntPtr hicon)
        {
            return 0;
        }


        /// <summary>
        /// Only three property ids are handled; any other change falls through and still returns
        /// S_OK.
        /// </summary>
        int IVsHierarchyEvents.OnPropertyChanged(uint itemid, int propid, uint flags)
        {
            // This method may be called from a thread other than the main thread.
            switch (propid)
            {
                case (int)__VSHPROPID8.VSHPROPID_ActiveIntellisenseProjectContext:
                    {
                        TraceUtility.TraceInformation("OnPropertyChanged(VSHPROPID_ActiveIntellisenseProjectContext) for {0}", this.Project.Name);
                        // Re-reads the active IntelliSense context and rebuilds
                        // ActiveMultiTargetingTargetId.
                        RefreshActiveMultiTargetingTarget();
                    }
                    break;
                case (int)__VSHPROPID7.VSHPROPID_SharedItemsImportFullPaths:
                    {
                        TraceUtility.TraceInformation("OnPropertyChanged(VSHPROPID_SharedItemsImportFullPaths) for {0}", this.Project.Name);
                        // A change in imported shared items is handled by a solution-wide refresh,
                        // not by updating this project alone.
                        this.solutionWatcher.Refresh(false);
                    }

                    break;
                case (int)__VSHPROPID7.VSHPROPID_SharedItemContextHierarchy:
                    {
                        TraceUtility.TraceInformation("OnPropertyChanged(VSHPROPID_SharedItemContextHierarchy) for {0}", this.Project.Name);
                        // Called without a count, so a fresh retry chain starts at zero.
                        RefreshActiveSharedProject()  ;
                    }
                    break;

            }

            return 0;
        }
    }
}
