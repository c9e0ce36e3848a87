/*
 * Sends PostSharp debugger diagnostics to a dedicated Visual Studio Output window pane and keeps a
 * cached snapshot of debugger-related options for subclasses. Initialization subscribes to three
 * option sources, builds the snapshot, runs the virtual hook and then finds or creates the pane.
 * Debugger and solution option changes rebuild the snapshot and rerun the hook. Advanced option
 * changes retry pane setup, since logging may have been switched on.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Debugging.Server;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.SolutionOptions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Debugging.Client
{
    [AsyncInitializedObjectAspect]
    internal abstract partial class BaseDebuggerService : AsyncInitializedObject
    {
        /// <summary>
        /// A fixed pane identifier, so GetPane finds the pane created earlier instead of adding
        /// another one.
        /// </summary>
        static readonly Guid debuggerPaneGuid = Guid.Parse("{A14ABBE5-E4C7-4BA8-9776-DFB438E9BBC3}");
        static readonly string debuggerPaneTitle = "PostSharp Debugger Diagnostics";

        private ISolutionOptions solutionOptions { get; set; }
        private IAdvancedOptions advancedOptions { get; set; }
        private IDebuggerOptions debuggerOptions { get; set; }

        /// <summary>
        /// Replaced as a whole on each change rather than mutated, so readers always hold one
        /// consistent snapshot.
        /// </summary>
        protected CachedDebuggerOptions DebuggerOptions { get; private set; }

        protected override async Task InitializeAsync( CancellationToken cancellationToken )
        {
            this.debuggerOptions.Changed += this.OnDebuggerOptionsChanged;
            this.solutionOptions.Changed += this.OnDebuggerOptionsChanged;
            this.advancedOptions.Changed += this.OnAdvancedOptionsChanged;

            DebuggerTraceSettings.IsEnabled = true;

            this.DebuggerOptions = new CachedDebuggerOptions( this.advancedOptions, this.debuggerOptions, this.solutionOptions );

            // Runs the subclass hook once with the first snapshot, because no Changed event has
            // fired yet.
            this.OnDebuggerOptionsChanged();

            await this.EnsureDebuggerPaneAsync( this.objectLifetimeCancellationTokenSource?.Token ?? default );
        }

        private async Task EnsureDebuggerPaneAsync( CancellationToken cancellationToken )
        {
            // When logging is off, the pane stays null and WriteLine writes nothing.
            if ( this.IsInitialized && this.advancedOptions.LogEnabled )
            {
                var serviceProvider = await ServiceProviderFactory.GetInitializedProviderAsync( cancellationToken );

                this.outputWindow = (IVsOutputWindow) await serviceProvider.AsyncServiceProvider.GetServiceAsync( typeof(SVsOutputWindow) );

                if ( this.outputWindow != null )
                {
                    var guid = debuggerPaneGuid;

                    // GetPane fails when no pane with this GUID exists yet. The pane is then
                    // created initially visible and cleared when the solution closes, and fetched
                    // again.
                    if ( this.outputWindow.GetPane( ref guid, out this.debuggerPane ) != VSConstants.S_OK )
                    {
                        this.outputWindow.CreatePane( ref guid, debuggerPaneTitle, 1, 1 );

                        this.outputWindow.GetPane( ref guid, out this.debuggerPane );
                    }
                }
            }
        }

        private void OnAdvancedOptionsChanged( object sender, EventArgs e )
        {
            if ( IsInitialized )
            {
                // Not awaited, so the pane lookup continues after the handler returns.
                this.EnsureDebuggerPaneAsync( this.objectLifetimeCancellationTokenSource?.Token ?? default );
            }
        }

        private void OnDebuggerOptionsChanged( object sender, EventArgs e )
        {
            // debuggerOptions and solutionOptions events both arrive here.
            this.DebuggerOptions = new CachedDebuggerOptions( this.advancedOptions, this.debuggerOptions, this.solutionOptions );

            this.OnDebuggerOptionsChanged();
        }

        protected virtual void OnDebuggerOptionsChanged()
        {
        }

        private IVsOutputWindow outputWindow;

        private IVsOutputWindowPane debuggerPane;

        /// <summary>
        /// Dispose may set this to null, so readers fall back to the default token, which is never
        /// cancelled.
        /// </summary>
        private volatile CancellationTokenSource objectLifetimeCancellationTokenSource;

        protected void WriteLine( string format, params object[] args )
        {
            if ( IsInitialized && this.debuggerPane != null && this.advancedOptions.LogEnabled )
            {
                // With no args, String.Format is skipped, so literal braces pass through
                // unchanged. For example, WriteLine("a {0}", 5) writes "PostSharp: a 5" and a
                // newline.
                var formattedString = args.Length == 0 ? format : String.Format( format, args );

                this.debuggerPane.OutputStringThreadSafe( $"PostSharp: {formattedString}{Environment.NewLine}" );
            }
        }

        protected override void Dispose( bool disposing )
        {
            if ( disposing )
            {
                this.objectLifetimeCancellationTokenSource?.Dispose();
                // Later ?.Token reads then yield the default token instead of touching a disposed
                // source.
                this.objectLifetimeCancellationTokenSource = null;
            }
        }
    }
}
