/*
 * Routes diagnostic messages from debugger-related services to a dedicated Visual Studio Output
 * window pane, shown only while advanced logging is enabled. Initialization subscribes to option
 * change events, snapshots the current options into CachedDebuggerOptions and runs the virtual
 * hook before looking up or creating the pane. Debugger or solution option changes rebuild the
 * snapshot and call the hook, so subclasses always see fresh values. Advanced option changes retry
 * the pane lookup, and WriteLine writes only once a pane exists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.SolutionOptions;
using PostSharp.VisualStudio.Debugging.Server;

namespace PostSharp.VisualStudio.Debugging.Client
{
    internal abstract class BaseDebuggerService : AsyncInitializedObject
    {
        static BaseDebuggerService()
        {
            debuggerPaneGuid = Guid.Parse("{A14ABBE5-E4C7-4BA8-9776-DFB438E9BBC3}");
            debuggerPaneTitle = "PostSharp Debugger Diagnostics";
        }

        /// <summary>
        /// Fixed identity of the pane, so every lookup returns the same pane rather than creating
        /// duplicates.
        /// </summary>
        private static readonly Guid debuggerPaneGuid;
        private static readonly string debuggerPaneTitle;

        private IVsOutputWindow outputWindow;
        private IVsOutputWindowPane debuggerPane;
        /// <summary>
        /// Once Dispose clears this, later pane lookups fall back to the default token.
        /// </summary>
        private volatile CancellationTokenSource objectLifetimeCancellationTokenSource;
        private ISolutionOptions SolutionOptions { get; set; }
        private IAdvancedOptions AdvancedOptions { get; set; }
        private IDebuggerOptions DebuggerOptions { get; set; }
        protected CachedDebuggerOptions CachedDebuggerOptions { get; private set; }

        protected override async Task InitializeAsync(CancellationToken cancellationToken)
        {
            this.DebuggerOptions.Changed += this.OnDebuggerOptionsChanged;
            this.SolutionOptions.Changed += this.OnDebuggerOptionsChanged;
            this.AdvancedOptions.Changed += this.OnAdvancedOptionsChanged;
            DebuggerTraceSettings.IsEnabled = true;

            CachedDebuggerOptions = new CachedDebuggerOptions(AdvancedOptions, DebuggerOptions, SolutionOptions);
            this.OnDebuggerOptionsChanged();

            // The snapshot and hook run before this await, so subclasses get options even if pane
            // setup stops early.
            await this.EnsureDebuggerPaneAsync(this.objectLifetimeCancellationTokenSource?.Token ?? default);
        }
        private async Task EnsureDebuggerPaneAsync(CancellationToken cancellationToken)
        {
            // With logging off no pane is obtained, leaving debuggerPane null so WriteLine stays
            // silent.
            if (!this.IsInitialized || !AdvancedOptions.LogEnabled)
            {
                return;
            }

            var serviceProvider = await ServiceProviderFactory.GetInitializedProviderAsync(cancellationToken);

            this.outputWindow = (IVsOutputWindow)await serviceProvider.AsyncServiceProvider.GetServiceAsync(typeof(SVsOutputWindow));
            if (this.outputWindow == null)
            {
                return;
            }

            var guid = debuggerPaneGuid;
            if (this.outputWindow.GetPane( ref guid, out this.debuggerPane ) != VSConstants.S_OK)
            {
                // Create the pane.
                this.outputWindow.CreatePane(ref guid, debuggerPaneTitle , 1, 1);

                this.outputWindow.GetPane( ref guid, out this.debuggerPane );
            }
        }

        private void OnAdvancedOptionsChanged(object sender, EventArgs e)
        {
            if (this.IsInitialized)
            {
                // Not awaited, so turning logging on later creates the pane in the background.
                EnsureDebuggerPaneAsync(this.objectLifetimeCancellationTokenSource?.Token ?? default);
            }
        }

        private void OnDebuggerOptionsChanged(object sender, EventArgs e)
        {
            CachedDebuggerOptions = new CachedDebuggerOptions(AdvancedOptions, DebuggerOptions, SolutionOptions);
            this.OnDebuggerOptionsChanged();
        }

        protected virtual void OnDebuggerOptionsChanged()
        {
        }

        protected void WriteLine(string format, params object[] args)
        {
            if (this.IsInitialized && this.debuggerPane != null && this.AdvancedOptions.LogEnabled)
            {
                // With no args the text is used verbatim, so braces are not parsed; WriteLine("x
                // {0}", 5) outputs "PostSharp: x 5".
                string message = (args.Length == 0) ? format : string.Format(format, args);

                this.debuggerPane.OutputStringThreadSafe("PostSharp: " + message + Environment.NewLine);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                objectLifetimeCancellationTokenSource?.Dispose();
                objectLifetimeCancellationTokenSource = null;
            }
        }
    }
}
