/*
 * Bridges Visual Studio's solution build notifications to .NET events. Once the IDE is
 * initialized, it gets the solution build manager, registers itself for update-solution callbacks
 * and keeps the returned cookie, which disposal uses to unregister. At build start, Begining and
 * Began are raised in that order; StartUpdate raises UpdateStarted and Done raises Done. Cancel
 * and active-configuration changes raise nothing.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// Service that observes build events.
    /// </summary>
    [Export(typeof(IPackageExtensionService))]
    [Export]
    [Synchronized]
    internal sealed class BuildEventsObserver : IPackageExtensionService, IDisposable, IVsUpdateSolutionEvents
    {
        /// <summary>
        /// Stays zero until registration succeeds; Dispose treats zero as never registered.
        /// </summary>
        private uint buildSolutionEventsCookie;

        [Reference]
        private IVsSolutionBuildManager2 solutionBuildManager;


        void IDisposable.Dispose()
        {
            // Skips unregistering when Dispose runs before OnIdeInitialized or registration
            // returned no cookie.
            if (this.solutionBuildManager != null && this.buildSolutionEventsCookie > 0)
            {
                this.solutionBuildManager.UnadviseUpdateSolutionEvents(this.buildSolutionEventsCookie);
            }
        }

        /// <summary>
        /// Invoked when the IDE has been initialized.
        /// </summary>
        void IPackageExtensionService.OnIdeInitialized()
        {
            this.solutionBuildManager = (IVsSolutionBuildManager2)ServiceProvider.GlobalProvider.GetService(typeof(SVsSolutionBuildManager));

            uint cookie;
            // The cookie goes through a local because the out result is assigned to the field only
            // afterwards.
            this.solutionBuildManager.AdviseUpdateSolutionEvents(this, out cookie);
            this.buildSolutionEventsCookie = cookie;
        }

        public event EventHandler Begining;
        public event EventHandler Began;
        public event EventHandler UpdateStarted;
        public event EventHandler Done;


        int IVsUpdateSolutionEvents.UpdateSolution_Begin(ref int pfCancelUpdate)
        {
            // Copying each handler to a local means a subscriber removed between the null check
            // and the call cannot cause a null invocation.
            var beginingHandler = this.Begining;
            beginingHandler?.Invoke(this, EventArgs.Empty);
            var beganHandler = this.Began;
            beganHandler?.Invoke(this, EventArgs.Empty);

            // pfCancelUpdate is left untouched, so the build is not cancelled.
            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
        {
            var doneHandler = this.Done;
            doneHandler?.Invoke(this, EventArgs.Empty);
            return VSConstants.S_OK;
        }


        int IVsUpdateSolutionEvents.UpdateSolution_StartUpdate(ref int pfCancelUpdate)
        {
            var updateStartedHandler = this.UpdateStarted;
            updateStartedHandler?.Invoke(this, EventArgs.Empty);

            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.UpdateSolution_Cancel()
        {
            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
        {
            return VSConstants.S_OK;
        }


    }
}
