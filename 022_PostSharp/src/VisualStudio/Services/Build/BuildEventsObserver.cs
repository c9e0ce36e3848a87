/*
 * Relays Visual Studio solution build notifications as plain .NET events. Once initialization
 * completes, StartServiceAsync registers the object with the solution build manager and keeps the
 * returned cookie, and Dispose uses that cookie to unregister. Begin, start-update and done
 * notifications raise the matching events, while cancel and active-configuration changes are
 * accepted without being forwarded.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Backstage.Extensibility;
using PostSharp.Extensibility.VisualStudio;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Build
{
    [ThreadAffine]
    internal sealed class BuildEventsObserver : AsyncInitializedObject, IAsyncAutoStartService, IVsUpdateSolutionEvents
    {
        /// <summary>
        /// Registration cookie from AdviseUpdateSolutionEvents; it stays zero until
        /// StartServiceAsync subscribes, which tells Dispose there is nothing to unregister.
        /// </summary>
        private uint buildSolutionEventsCookie;

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
            
            // Unregistering happens only on explicit disposal of an initialized object that
            // actually subscribed.
            if (disposing && this.IsInitialized)
            {
                if (this.solutionBuildManager != null)
                {
                    if (this.buildSolutionEventsCookie > 0)
                    {
                        this.solutionBuildManager.UnadviseUpdateSolutionEvents(this.buildSolutionEventsCookie);
                    }
                }
            }
        }

        async Task IAsyncAutoStartService.StartServiceAsync( CancellationToken cancellationToken )
        {
            // Waiting first ensures the imported build manager is available before subscribing.
            await this.WhenInitializedAsync(cancellationToken);
            
            this.solutionBuildManager.AdviseUpdateSolutionEvents(this, out var cookie);
            this.buildSolutionEventsCookie = cookie;
        }

        int IVsUpdateSolutionEvents.UpdateSolution_Begin(ref int pfCancelUpdate)
        {
            // Beginning always fires before Began, both synchronously within the same
            // notification.
            this.Beginning?.Invoke(this, EventArgs.Empty);
            this.Began?.Invoke(this, EventArgs.Empty);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Done fires whether the build succeeded, failed or was cancelled, since the flags are not
        /// inspected.
        /// </summary>
        int IVsUpdateSolutionEvents.UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
        {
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

        /// <summary>
        /// Imported rather than constructed, so it may be null, which Dispose checks.
        /// </summary>
        [ImportServices(ServiceFederationMode.Relaxed)]
        private IVsSolutionBuildManager2 solutionBuildManager { get; set; }

        public event EventHandler Beginning;
        public event EventHandler Began;
        public event EventHandler UpdateStarted;
        public event EventHandler Done;
    }
}
