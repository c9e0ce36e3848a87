/*
 * Keeps the solution data in step with Visual Studio's solution-load, build and
 * configuration-change events. A build, or a batch of active-configuration changes, pauses the
 * quiet period timer when it begins and keeps the returned cookie in a field. When it ends,
 * disposing that cookie lifts the pause and Refresh(false) runs. When background solution loading
 * completes, Refresh(true) runs and then OnSolutionOpened. The Solution setter also hands each new
 * value to the publishing service, and IsAvailableReason explains why the data is not ready yet.
 */
using EnvDTE80;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Threading.Performance;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.View;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Services.DataSources
{
    internal sealed partial class SolutionWatcher : AsyncInitializedObject, IThreadAffineService, IAsyncAutoStartService, IVsSolutionEvents2, IVsSolutionLoadEvents, IVsUpdateSolutionEvents4
    {
        int IVsSolutionLoadEvents.OnAfterLoadProjectBatch(bool fIsBackgroundIdleBatch)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterLoadProjectBatch");

            // Disposing the batch-load cookie marks the batch as finished. The returned 0 is the
            // COM success code.
            this.projectBatchLoadPendingCookie.Dispose();

            return 0;
        }

        int IVsSolutionLoadEvents.OnAfterBackgroundSolutionLoadComplete()
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterBackgroundSolutionLoadComplete");

            this.solutionBackgroundLoadPendingCookie.Dispose();

            // The refresh is requested before OnSolutionOpened runs.
            this.Refresh(true);
            this.OnSolutionOpened();

            return 0;
        }

        void IVsUpdateSolutionEvents4.UpdateSolution_QueryDelayFirstUpdateAction(out int pfDelay)
        {
            // A zero value lets the build's first update action start without delay.
            pfDelay = 0;
        }

        void IVsUpdateSolutionEvents4.UpdateSolution_BeginFirstUpdateAction()
        {
            TraceUtility.TraceInformation("IVsUpdateSolutionEvents4.UpdateSolution_BeginFirstUpdateAction");
            // The pause lasts the whole build. The cookie is kept until
            // UpdateSolution_EndLastUpdateAction disposes it.
            this.solutionUpdatePendingCookie = this.quietPeriodTimer.Pause();
        }

        void IVsUpdateSolutionEvents4.UpdateSolution_EndLastUpdateAction()
        {
            TraceUtility.TraceInformation("IVsUpdateSolutionEvents4.UpdateSolution_EndLastUpdateAction");

            this.solutionUpdatePendingCookie.Dispose();
            // Refresh runs only after the pause is lifted.
            this.Refresh(false);
        }

        void IVsUpdateSolutionEvents4.UpdateSolution_BeginUpdateAction(uint dwAction)
        {
            // Actions for single projects are only traced, because the pause already covers the
            // whole build.
            TraceUtility.TraceInformation("IVsUpdateSolutionEvents4.UpdateSolution_BeginUpdateAction({0}) (event ignored)", dwAction);
        }

        void IVsUpdateSolutionEvents4.UpdateSolution_EndUpdateAction(uint dwAction)
        {
            TraceUtility.TraceInformation("IVsUpdateSolutionEvents4.UpdateSolution_EndUpdateAction({0}) (event ignored)", dwAction);
        }

        void IVsUpdateSolutionEvents4.OnActiveProjectCfgChangeBatchBegin()
        {
            TraceUtility.TraceInformation("IVsUpdateSolutionEvents4.OnActiveProjectCfgChangeBatchBegin");
            // The pause spans the whole batch of configuration changes.
            // OnActiveProjectCfgChangeBatchEnd releases it.
            this.activeProjectCfgChangeBatchPendingCookie = this.quietPeriodTimer.Pause();
        }

        void IVsUpdateSolutionEvents4.OnActiveProjectCfgChangeBatchEnd()
        {
            TraceUtility.TraceInformation("IVsUpdateSolutionEvents4.OnActiveProjectCfgChangeBatchEnd");

            this.activeProjectCfgChangeBatchPendingCookie.Dispose();
            this.Refresh(false);
        }

        private VisualStudioWorkspace visualStudioWorkspace { get; set; }

        public PsSolutionInfo Solution
        {
            get => this.solution;
            private set
            {
                this.solution = value;
                // Assigning the field directly would skip this call, and the publishing service
                // would keep the old solution.
                this.publishingService.SetSolution(value);
            }
        }
        public string? IsAvailableReason
        {
            // The checks go in priority order, and the first match is returned. For example, a
            // watcher that is initialized and needs no refresh, with a non-empty queue but an
            // unpaused timer, falls through to the changed-event timer check. Null means the data
            // is available.
            get
            {
                if (!this.isInitialized)
                {
                    return "Initialization in progress.";
                }

                if (this.isRefreshNeeded)
                {
                    return "Project data need to be refreshed.";
                }

                // This reason needs both a non-empty refresh queue and a paused quiet period
                // timer.
                if (!this.isRefreshQueueEmpty && this.quietPeriodTimer.IsPaused)
                {
                    return "Project data is being refreshed.";
                }

                if (this.changedEventTimer.IsPending)
                {
                    return "Waiting to see if no more change comes.";
                }

                return null;
            }
        }
    }
}
