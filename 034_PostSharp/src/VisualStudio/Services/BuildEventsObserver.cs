/*
 * Relays Visual Studio solution build notifications to .NET events. After initialization
 * completes, StartServiceAsync registers this object with the solution build manager and keeps the
 * returned cookie, which Dispose later uses to unregister. Begin raises Beginning and then Began,
 * StartUpdate raises UpdateStarted, and Done raises Done; cancel and active configuration changes
 * are only acknowledged.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services
{

    [Synchronized]
    internal sealed partial class BuildEventsObserver : AsyncInitializedObject, IAsyncAutoStartService, IVsUpdateSolutionEvents, IDisposable
    {
        /// <summary>
        /// Stays zero until registration succeeds; Dispose reads zero as never registered.
        /// </summary>
        private uint buildSolutionEventsCookie;

        [Reference]
        private IVsSolutionBuildManager2 solutionBuildManager { get; set; }

        public event EventHandler Beginning;

        public event EventHandler Began;

        public event EventHandler UpdateStarted;

        public event EventHandler Done;

        void IDisposable.Dispose()
        {
            if ( this.IsInitialized )
            {
                // Skips unregistering when the service was never started.
                if ( this.solutionBuildManager != null && this.buildSolutionEventsCookie > 0 )
                {
                    this.solutionBuildManager.UnadviseUpdateSolutionEvents( this.buildSolutionEventsCookie );
                }
            }
        }

        async Task IAsyncAutoStartService.StartServiceAsync()
        {
            // Registration waits for initialization to finish before using the build manager.
            await this.WhenInitializedAsync();
            this.solutionBuildManager.AdviseUpdateSolutionEvents( this, out var buildSolutionEventsCookie );
            this.buildSolutionEventsCookie = buildSolutionEventsCookie;
        }

        int IVsUpdateSolutionEvents.UpdateSolution_Begin( ref int pfCancelUpdate )
        {
            // Every Beginning handler runs before any Began handler.
            this.Beginning?.Invoke( this, EventArgs.Empty );
            this.Began?.Invoke( this, EventArgs.Empty );

            // pfCancelUpdate is left untouched, so this observer never cancels the build.
            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.UpdateSolution_Done( int fSucceeded, int fModified, int fCancelCommand )
        {
            // Raised whatever the success, modified and cancel flags say.
            this.Done?.Invoke( this, EventArgs.Empty );

            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.UpdateSolution_StartUpdate( ref int pfCancelUpdate )
        {
            this.UpdateStarted?.Invoke( this, EventArgs.Empty );

            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.UpdateSolution_Cancel()
        {
            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.OnActiveProjectCfgChange( IVsHierarchy pIVsHierarchy )
        {
            return VSConstants.S_OK;
        }
    }
}
