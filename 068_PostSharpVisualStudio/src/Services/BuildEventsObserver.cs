/*
 * Relays Visual Studio solution build notifications to ordinary .NET events. When the IDE is
 * initialized, the class fetches the solution build manager from the global service provider and
 * registers itself for update-solution callbacks. It keeps the returned cookie so that Dispose can
 * unregister. Each begin, start and done callback raises its matching event and returns S_OK,
 * while cancel and active-configuration changes raise nothing.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.ComponentModel.Composition;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Services
{
    [Export]
    [Export(typeof(IPackageExtensionService))]
    [Synchronized]
    internal sealed class BuildEventsObserver : IVsUpdateSolutionEvents, IPackageExtensionService, IDisposable
    {
        /// <summary>
        /// Holds the cookie returned by AdviseUpdateSolutionEvents; it stays zero until
        /// registration, and Dispose skips unregistering while it is zero.
        /// </summary>
        private uint buildSolutionEventsCookie;

        [Reference]
        private IVsSolutionBuildManager2 solutionBuildManager;

        public event EventHandler Begining;
        public event EventHandler Began;
        public event EventHandler UpdateStarted;
        public event EventHandler Done;

        void IDisposable.Dispose()
        {
            if (this.solutionBuildManager != null &&
                this.buildSolutionEventsCookie > 0)
            {
                this.solutionBuildManager.UnadviseUpdateSolutionEvents(this.buildSolutionEventsCookie);
            }
        }

        void IPackageExtensionService.OnIdeInitialized()
        {
            this.solutionBuildManager =
                (IVsSolutionBuildManager2)ServiceProvider.GlobalProvider.GetService(typeof(SVsSolutionBuildManager));

            // If GetService returns null, this call throws; if it returns an object that is not
            // IVsSolutionBuildManager2, the cast above throws.
            this.solutionBuildManager.AdviseUpdateSolutionEvents(this, out uint cookie);
            this.buildSolutionEventsCookie = cookie;
        }

        int IVsUpdateSolutionEvents.UpdateSolution_Begin(ref int pfCancelUpdate)
        {
            // Begining runs before Began, so its handlers go first; pfCancelUpdate is never set,
            // so no handler here can cancel the build.
            this.Begining?.Invoke(this, EventArgs.Empty);
            this.Began?.Invoke(this, EventArgs.Empty);
            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
        {
            // Raised whatever fSucceeded and fCancelCommand hold, so handlers cannot tell success,
            // failure or cancellation apart.
            this.Done?.Invoke(this, EventArgs.Empty);
            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.UpdateSolution_StartUpdate(ref int pfCancelUpdate)
        {
            this.UpdateStarted?.Invoke(this, EventArgs.Empty);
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
