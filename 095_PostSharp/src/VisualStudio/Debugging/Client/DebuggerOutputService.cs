/*
 * Routes log messages from the debugger extension into their own Visual Studio output pane, which
 * exists only while the DiagnosticWindow advanced option is on. The pane is looked up or created
 * on the GUI thread once imports are satisfied, and again on each change of the advanced options.
 * SendHigher consumes log messages from the extension's source and passes every other custom
 * message up the chain.
 */
using PostSharp.VisualStudio.Debugging.Server;
using PostSharp.VisualStudio.Services.Configuration;
using System;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;

namespace PostSharp.VisualStudio.Debugging.Client
{
    internal class DebuggerOutputService : BaseDebuggerService, IDkmCustomMessageCallbackReceiver
    {
        [Import]
        IOptionsService optionsService;

        [Import( typeof( SVsServiceProvider ) )]
        IServiceProvider serviceProvider;

        static readonly Guid debuggerPaneGuid = Guid.Parse( "{A14ABBE5-E4C7-4BA8-9776-DFB438E9BBC3}" );
        static readonly string debuggerPaneTitle = "PostSharp Debugger Diagnostics";

        IVsOutputWindow outputWindow;
        IVsOutputWindowPane debuggerPane;

        public DebuggerOutputService()
        {
            DebuggerTraceSettings.IsEnabled = true;

            // Re-running EnsureDebuggerPane on each options change lets the pane appear when
            // DiagnosticWindow is switched on after startup; nothing here removes the pane when
            // the option is switched off.
            this.optionsService.AdvancedOptions.Changed += this.AdvancedOptionsChanged;
        }

        private void AdvancedOptionsChanged( object sender, EventArgs e )
        {
            this.EnsureDebuggerPane();
        }

        public override void OnImportsSatisfied()
        {
            base.OnImportsSatisfied();

            // The output window is a UI service, so the pane is set up later on the GUI thread
            // rather than inside the import callback.
            GuiThreadHelper.BeginInvoke( new Action( this.EnsureDebuggerPane ) );
        }

        private void EnsureDebuggerPane()
        {
            if ( this.optionsService.AdvancedOptions.DiagnosticWindow )
            {
                this.outputWindow = (IVsOutputWindow) this.serviceProvider.GetService( typeof( SVsOutputWindow ) );

                if ( this.outputWindow != null )
                {
                    Guid guid = debuggerPaneGuid;
                    // GetPane returns a nonzero HRESULT when no pane has this GUID yet; the pane
                    // is then created (initially visible, cleared with the solution) and fetched
                    // again so debuggerPane ends up set.
                    if ( this.outputWindow.GetPane( ref guid, out this.debuggerPane ) != 0 )
                    {
                        this.outputWindow.CreatePane( ref guid, debuggerPaneTitle, 1, 1 );
                        this.outputWindow.GetPane( ref guid, out this.debuggerPane );
                    }
                }
            }
        }

        public DkmCustomMessage SendHigher( DkmCustomMessage customMessage )
        {
            if ( customMessage.SourceId == DebuggerExtension.SourceId )
            {
                if ( (CustomMessageCode) customMessage.MessageCode == CustomMessageCode.LogMessage && this.optionsService.AdvancedOptions.DiagnosticWindow )
                {
                    // The null-conditional covers the case where the option is on but no pane was
                    // obtained, for example when the output window service was unavailable;
                    // returning null keeps the message from going further up.
                    this.debuggerPane?.OutputStringThreadSafe( (string) customMessage.Parameter1 );
                    return null;
                }
            }

            return customMessage.SendHigher();
        }
    }
}
