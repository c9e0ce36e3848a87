/*
 * Shows the solution's debugger extensions mode as three radio buttons and stores it through the
 * solution options service. LoadOptionsAsync waits for the imported services to finish
 * initializing, then checks the button that matches the stored mode. SaveOptions reads the checked
 * button back into the stored mode. Changing any radio button or the solution-wide checkbox calls
 * OnPropertiesChanged. The two link labels open help pages in the browser.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Common;
using PostSharp.VisualStudio.Resources;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.SolutionOptions;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    public partial class GeneralSolutionOptionsPane : SolutionOptionPane
    {
        #region ImportedServices

        /// <summary>
        /// Its members are only safe to read after WhenInitializedAsync has completed.
        /// </summary>
        [ThreadAffine]
        private class ImportedServices : AsyncInitializedObject
        {
            [Reference]
            public ISolutionOptions SolutionOptions { get; private set; }
            [Reference]
            public EnvDTE80.DTE2 Dte { get; private set; }
        }

        #endregion

        [Child]
        private ImportedServices services { get; set; }

        public override async System.Threading.Tasks.ValueTask LoadOptionsAsync()
        {
            // Reading SolutionOptions before this await finishes could find the reference not yet
            // set.
            await this.services.WhenInitializedAsync();

            this.SetDebuggerExtensionsMode( this.services.SolutionOptions.DebuggerExtensionsMode );
        }

        public override void SaveOptions()
        {
            // If the host saves before loading has finished, the stored mode is left as it was.
            if ( !this.services.IsInitialized )
            {
                return;
            }

            this.services.SolutionOptions.DebuggerExtensionsMode = this.GetDebuggerExtensionsMode();
        }

        /// <summary>
        /// The buttons are checked in the order disabled, enabled, then Visual Studio only. The
        /// designer checks the Visual Studio only button by default, so a pane that was never
        /// loaded returns FromVisualStudioOnly. If no button is checked, this throws.
        /// </summary>
        private DebuggerExtensionsMode GetDebuggerExtensionsMode()
        {
            if ( this.disableDebuggingExtensionsRadioButton.Checked )
            {
                return DebuggerExtensionsMode.Disabled;
            }
            else if ( this.enableDebuggingExtensionsRadioButton.Checked )
            {
                return DebuggerExtensionsMode.Enabled;
            }
            else if ( this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.Checked )
            {
                return DebuggerExtensionsMode.FromVisualStudioOnly;
            }
            else
            {
                throw new InvalidOperationException( "Unknown debugger extension mode." );
            }
        }

        /// <summary>
        /// Each button is set explicitly. Each change to Checked can raise CheckedChanged, and so
        /// call OnPropertiesChanged while loading.
        /// </summary>
        private void SetDebuggerExtensionsMode( DebuggerExtensionsMode mode )
        {
            switch ( mode )
            {
                case DebuggerExtensionsMode.Disabled:
                    this.disableDebuggingExtensionsRadioButton.Checked = true;
                    this.enableDebuggingExtensionsRadioButton.Checked = false;
                    this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.Checked = false;
                    return;

                case DebuggerExtensionsMode.Enabled:
                    this.disableDebuggingExtensionsRadioButton.Checked = false;
                    this.enableDebuggingExtensionsRadioButton.Checked = true;
                    this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.Checked = false;
                    return;

                case DebuggerExtensionsMode.FromVisualStudioOnly:
                    this.disableDebuggingExtensionsRadioButton.Checked = false;
                    this.enableDebuggingExtensionsRadioButton.Checked = false;
                    this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.Checked = true;
                    return;

                default:
                    // Reached for any DebuggerExtensionsMode value that is not one of the three
                    // mapped cases.
                    throw new ArgumentOutOfRangeException( nameof(mode), $"Unknown value {mode}." );
            }
        }

        private void SolutionWideBuildEnabledCheckBoxCheckedChanged( object sender, EventArgs e )
        {
            this.OnPropertiesChanged();
        }

        private void helpLinkLabel_LinkClicked( object sender, LinkLabelLinkClickedEventArgs e )
        {
            WebBrowser.OpenUrl( Links.SolutionWideHelp, WebBrowserCampaigns.SolutionProperties );
        }

        /// <summary>
        /// All three radio buttons share this handler, so any change of mode reports the pane as
        /// changed.
        /// </summary>
        private void OnDebuggingExtensionsRadioButtonCheckedChanged( object sender, EventArgs e )
        {
            this.OnPropertiesChanged();
        }

        private void debuggingExtensionLinkLabel_LinkClicked( object sender, LinkLabelLinkClickedEventArgs e )
        {
            WebBrowser.OpenUrl( Links.DebuggingExtensions, WebBrowserCampaigns.SolutionProperties );
        }
    }
}
