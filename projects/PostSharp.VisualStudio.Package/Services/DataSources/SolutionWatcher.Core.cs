/*
 * Starts the solution watcher and holds its state. InitializeAsync runs on the main thread: it
 * fetches the IDE's services, creates the parser actor, the solution model and two quiet-period
 * timers, then subscribes to solution, build and project events. After that it opens an already
 * loaded solution. The parser actor's QueueEmpty event restarts the one-second timer, and when
 * that timer ticks the publishing service is told that the solution was updated and whether a
 * refresh is still running.
 */
using System;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Utils;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Services.DataSources
{
    // The part of the solution watcher that no piece of 034 holds: its state, the timers that batch the IDE's
    // change events into one refresh, and its start, which creates the solution and subscribes to the IDE's solution,
    // build and project events. The IDE's services come from its global service provider (the import aspects that
    // set them are not woven here); the publishing service is the package's own, which the package's service
    // repository gives.
    internal sealed partial class SolutionWatcher
    {
        private bool isInitialized;
        private bool isRefreshNeeded;
        /// <summary>
        /// Starts true and is set back to true each time the parser's queue empties.
        /// </summary>
        private bool isRefreshQueueEmpty = true;

        private PsSolutionInfo solution;

        /// <summary>
        /// Its Tick handler is attached by WireRefresh, not here.
        /// </summary>
        private QuietPeriodTimer quietPeriodTimer;

        /// <summary>Waits, after the parser's queue has emptied, for a pause in the changes before telling the UI.</summary>
        private QuietPeriodTimer changedEventTimer;

        /// <summary>
        /// Each cookie pairs a subscription with the call that cancels it.
        /// </summary>
        private EventsCookie adviseSolutionEventsCookie;
        private EventsCookie adviseUpdateSolutionEventsCookie;

        private enum LogEntryKind
        {
            Trace,
            Message
        }

        /// <summary>
        /// Message entries go to the warning trace; everything else goes to the information trace.
        /// </summary>
        private void Log( LogEntryKind kind, string message )
        {
            if ( kind == LogEntryKind.Message )
            {
                TraceUtility.TraceWarning( "SolutionWatcher: {0}", message );
            }
            else
            {
                TraceUtility.TraceInformation( "SolutionWatcher: {0}", message );
            }
        }

        private async Task InitializeAsync()
        {
            // The IDE's services and COM event interfaces are used below, so the rest of the
            // method must run on the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var services = ServiceProvider.GlobalProvider;
            // ??= keeps any service that was already assigned and fetches only the ones still
            // null.
            this.dte ??= (DTE2) services.GetService( typeof(SDTE) );
            this.vsSolution ??= (IVsSolution) services.GetService( typeof(SVsSolution) );
            this.solutionBuildManager ??= (IVsSolutionBuildManager5) services.GetService( typeof(SVsSolutionBuildManager) );
            // If the component model service is missing, the workspace stays null.
            this.workspace ??= ( (Microsoft.VisualStudio.ComponentModelHost.IComponentModel) services.GetService( typeof(Microsoft.VisualStudio.ComponentModelHost.SComponentModel) ) )
                ?.GetService<VisualStudioWorkspace>();
            this.publishingService ??= (IWorkspacePublishingService) Locator.OwnServiceRepository.RunTimeInstance.GetService( typeof(IWorkspacePublishingService) );

            this.solutionParserActor = new SolutionParserActor();
            this.solutionParserActor.QueueEmpty += this.OnActorQueueEmpty;
            this.solutionParserActor.QueueEmpty += this.OnParserQueueEmpty;

            // dte is not null-checked here, unlike vsSolution below.
            this.Solution = new PsSolutionInfo( this.dte.Solution );

            // The delay defaults to 2 seconds when there are no advanced options or the setting is
            // null; a setting of 5 gives 5 seconds.
            this.quietPeriodTimer = new QuietPeriodTimer( TimeSpan.FromSeconds( this.advancedOptions?.DelayAfterSymbolFileChanged ?? 2 ) );
            this.changedEventTimer = new QuietPeriodTimer( TimeSpan.FromSeconds( 1 ) );
            this.changedEventTimer.Tick += this.OnChangedDelayed;
            this.changedEventTimer.Tick += this.OnChangesSettled;
            this.WireRefresh();

            // AdviseSolutionEvents returns an HRESULT, and the cookie is kept only when it returns
            // 0 (S_OK).
            if ( this.vsSolution != null && this.vsSolution.AdviseSolutionEvents( this, out uint solutionEventsCookie ) == 0 )
            {
                this.adviseSolutionEventsCookie = new Cookie( solutionEventsCookie, c => this.vsSolution.UnadviseSolutionEvents( c ) );
            }

            if ( this.solutionBuildManager != null )
            {
                this.solutionBuildManager.AdviseUpdateSolutionEvents4( this, out uint updateSolutionEventsCookie );
                this.adviseUpdateSolutionEventsCookie = new Cookie( updateSolutionEventsCookie, c => this.solutionBuildManager.UnadviseUpdateSolutionEvents4( c ) );
            }

            // The DTE event objects are stored in fields because their handlers stop firing once
            // the COM wrapper is garbage-collected.
            this.buildEvents = this.dte.Events.BuildEvents;
            this.buildEvents.OnBuildBegin += this.OnBuildBegin;
            this.buildEvents.OnBuildDone += this.OnBuildDone;

            this.solutionEvents = this.dte.Events.SolutionEvents;
            this.solutionEvents.ProjectAdded += this.OnProjectAdded;
            this.solutionEvents.ProjectRemoved += this.OnProjectRemoved;
            this.solutionEvents.ProjectRenamed += this.OnProjectRenamed;

            // Set only after every subscription has been made.
            this.isInitialized = true;

            // A solution that is already open raises no open event, so it is handled here and a
            // refresh is started with true.
            if ( this.dte.Solution?.IsOpen == true )
            {
                this.OnSolutionOpened();
                this.Refresh( true );
            }
        }

        /// <summary>Subscribes the refresh (SolutionWatcher.ProjectListRefresh) to the quiet-period timer.</summary>
        partial void WireRefresh();

        /// <summary>
        /// Each empty queue restarts the timer, so a burst of empties produces a single tick one
        /// second after the last one.
        /// </summary>
        private void OnParserQueueEmpty( object sender, EventArgs e )
        {
            this.isRefreshQueueEmpty = true;
            this.changedEventTimer.Restart();
        }

        /// <summary>
        /// OnSolutionUpdated is skipped while a refresh is running, but the refreshing flag and its
        /// reason are sent every time.
        /// </summary>
        private void OnChangesSettled( object sender, EventArgs e )
        {
            if ( !this.IsRefreshing )
            {
                this.publishingService?.OnSolutionUpdated();
            }

            this.publishingService?.SetRefreshing( this.IsRefreshing, this.IsAvailableReason );
        }

        /// <summary>
        /// One overload takes an unadvise call that returns an HRESULT and the other takes one that
        /// returns nothing.
        /// </summary>
        private sealed class Cookie : EventsCookie
        {
            public Cookie( uint eventsCookie, Func<uint, int> unadviseAction ) : base( eventsCookie, unadviseAction )
            {
            }

            public Cookie( uint eventsCookie, Action<uint> unadviseAction ) : base( eventsCookie, unadviseAction )
            {
            }
        }
    }
}
