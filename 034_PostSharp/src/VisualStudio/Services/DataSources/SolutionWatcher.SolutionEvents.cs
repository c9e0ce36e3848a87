/*
 * Handles Visual Studio solution and project lifecycle callbacks for SolutionWatcher through three
 * event interfaces, where most callbacks only trace and return S_OK. Project load and unload,
 * solution open, solution close and option changes all call Refresh: option changes and solution
 * open pass true, and the others pass false. Closing a solution disposes the watchers held by the
 * shared Solution model before resetting it, then clears hasSolution so that the next open
 * publishes again. Background solution loads and project batch loads pause the quiet period timer
 * and store the returned cookies in fields.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Model.Workspace;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.ProjectSystem;
using PostSharp.VisualStudio.View;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using PsProjectInfo = PostSharp.VisualStudio.Model.ProjectSystem.PsProjectInfo;

namespace PostSharp.VisualStudio.Services.DataSources
{
    internal sealed partial class SolutionWatcher : AsyncInitializedObject, IThreadAffineService,
        IAsyncAutoStartService, IVsSolutionEvents2, IVsSolutionEvents, IVsSolutionLoadEvents
    {
        /// <summary>
        /// Auto-start entry point: awaits InitializeAsync, so the service's start task completes
        /// only after that task finishes.
        /// </summary>
        async Task IAsyncAutoStartService.StartServiceAsync()
        {
            await this.InitializeAsync();
        }

        /// <summary>
        /// Passes true to Refresh, as solution open does, whereas project load and unload pass
        /// false.
        /// </summary>
        private void OnOptionsChanged(object sender, EventArgs e)
        {
            this.Log(LogEntryKind.Message, "Configuration changed detected. Needs re-ingress now.");
            this.Refresh(true);
        }

        /// <summary>
        /// Only traces that the parser actor's queue emptied; no state changes here.
        /// </summary>
        private void OnActorQueueEmpty(object sender, EventArgs e)
        {
            this.Log(LogEntryKind.Trace, "Parser actor idle detected.");
        }

        /// <summary>
        /// Only traces; the handler does not itself recompute anything.
        /// </summary>
        private void OnChangedDelayed(object sender, EventArgs e)
        {
            this.Log(LogEntryKind.Trace, "Project changes. Checksum recalculated.");
        }

        /// <summary>
        /// Only traces and returns S_OK, even though its message omits the "ignored" note.
        /// </summary>
        int IVsSolutionEvents.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterOpenProject");

            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnQueryCloseProject (event ignored)");

            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeCloseProject (event ignored)");

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Traces and calls Refresh(false); the IVsSolutionEvents2 explicit implementation of the
        /// same callback only traces.
        /// </summary>
        [MainThreadPerformanceMonitorAspect]
        int IVsSolutionEvents.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterLoadProject");

            this.Refresh(false);

            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnQueryUnloadProject (event ignored)");

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Unloading triggers Refresh(false) just like loading; the IVsSolutionEvents2 counterpart
        /// only traces.
        /// </summary>
        [MainThreadPerformanceMonitorAspect]
        int IVsSolutionEvents.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeUnloadProject");

            this.Refresh(false);

            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterOpenSolution (event ignored)");

            return VSConstants.S_OK;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
        }

        int IVsSolutionEvents.OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnQueryCloseSolution (event ignored)");

            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseSolution(object pUnkReserved)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeCloseSolution (event ignored)");

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Tears down per-solution state; its IVsSolutionEvents2 counterpart only traces, so this
        /// explicit implementation carries all close handling.
        /// </summary>
        [MainThreadPerformanceMonitorAspect]
        int IVsSolutionEvents.OnAfterCloseSolution(object pUnkReserved)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterCloseSolution");
            // Watchers are disposed while the model still lists the targets and projects; the
            // null-conditional skips entries that have no watcher.
            foreach (PsProjectTargetInfo target in this.Solution.ProjectTargets)
            {
                target.Watcher?.Dispose();
            }
            foreach (PsProjectInfo project in this.Solution.Projects)
            {
                project.Watcher?.Dispose();
            }
            // Reset runs only after both disposal loops, because afterwards the model can no
            // longer be used to reach those watchers.
            this.Solution.Reset();
            this.Refresh(false);

            // Clearing the flag re-arms OnSolutionOpened, so the next opened solution is published
            // again.
            this.hasSolution = false;

            // The publishing service is told about the update before the close, keeping that order
            // for its listeners.
            this.publishingService.OnSolutionUpdated();
            this.publishingService.OnSolutionClosed();
            // The parser actor's name table is cleared last, after the model has been reset and
            // refreshed.
            this.solutionParserActor.ClearNameTable();

            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterOpenProject (event ignored)");

            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnQueryCloseProject (event ignored)");

            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeCloseProject (event ignored)");

            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterLoadProject (event ignored)");

            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnQueryUnloadProject (event ignored)");

            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeUnloadProject (event ignored)");

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Open sequence: reset the model, refresh with true, then publish the opening once via
        /// OnSolutionOpened.
        /// </summary>
        [MainThreadPerformanceMonitorAspect]
        int IVsSolutionEvents2.OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterOpenSolution");
            this.Solution.Reset();
            this.Refresh(true);

            this.OnSolutionOpened();


            return VSConstants.S_OK;
        }

        /// <summary>
        /// Publishes an opening only on the false-to-true transition of hasSolution; for example,
        /// two opens with no close between them call OnSolutionOpened on the publishing service
        /// once.
        /// </summary>
        private void OnSolutionOpened()
        {
            if (!this.hasSolution)
            {
                this.hasSolution = true;
                this.publishingService.OnSolutionOpened();
            }
        }

        int IVsSolutionEvents2.OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnQueryCloseSolution (event ignored)");

            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnBeforeCloseSolution(object pUnkReserved)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeCloseSolution (event ignored)");

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Only traces; close handling lives in the IVsSolutionEvents explicit implementation.
        /// </summary>
        int IVsSolutionEvents2.OnAfterCloseSolution(object pUnkReserved)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterCloseSolution (event ignored)");

            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnAfterMergeSolution(object pUnkReserved)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterMergeSolution (event ignored)");

            return VSConstants.S_OK;
        }

        int IVsSolutionLoadEvents.OnBeforeOpenSolution(string pszSolutionFilename)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeOpenSolution (event ignored)");

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Pauses the quiet period timer before a background solution load starts.
        /// </summary>
        [MainThreadPerformanceMonitorAspect]
        int IVsSolutionLoadEvents.OnBeforeBackgroundSolutionLoadBegins()
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeBackgroundSolutionLoadBegins");
            // The cookie from Pause goes in its own field, separate from the project-batch cookie,
            // so the two pauses are tracked apart.
            this.solutionBackgroundLoadPendingCookie = this.quietPeriodTimer.Pause();

            return VSConstants.S_OK;
        }

        /// <summary>
        /// The out parameter must be assigned before returning; false asks Visual Studio not to
        /// delay the batch to the next idle.
        /// </summary>
        int IVsSolutionLoadEvents.OnQueryBackgroundLoadProjectBatch(out bool pfShouldDelayLoadToNextIdle)
        {
            pfShouldDelayLoadToNextIdle = false;
            TraceUtility.TraceInformation("IVsSolutionEvents.OnQueryBackgroundLoadProjectBatch (event ignored)");

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Pauses the quiet period timer again before each project batch loads.
        /// </summary>
        [MainThreadPerformanceMonitorAspect]
        int IVsSolutionLoadEvents.OnBeforeLoadProjectBatch(bool fIsBackgroundIdleBatch)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeLoadProjectBatch");
            // Each batch overwrites projectBatchLoadPendingCookie, so only the latest batch's
            // cookie is kept.
            this.projectBatchLoadPendingCookie = this.quietPeriodTimer.Pause();

            return VSConstants.S_OK;
        }
    }
}
