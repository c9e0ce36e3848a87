/*
 * Binds the solution's debugger-extensions mode to three radio buttons and reports user edits to
 * the host. LoadOptions reads the mode from the imported solutionOptions object and checks the
 * matching button. SaveOptions turns the checked button back into a mode and writes it to the same
 * object. Every checkbox or radio-button change goes through OnPropertiesChanged, and the two link
 * labels each open a help page.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Services.SolutionOptions;
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Windows.Forms;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    public partial class GeneralSolutionOptionsPane : SolutionOptionPane
    {
        /// <summary>
        /// Filled by MEF through the Import attribute, so it must be set before LoadOptions or
        /// SaveOptions runs.
        /// </summary>
        [Reference, Import] private ISolutionOptions solutionOptions;
        [Reference] private readonly EnvDTE80.DTE2 dte;

        public override void LoadOptions()
        {
            SetDebuggerExtensionsMode(this.solutionOptions.DebuggerExtensionsMode);
        }

        public override void SaveOptions()
        {
            this.solutionOptions.DebuggerExtensionsMode = GetDebuggerExtensionsMode();
        }

        /// <summary>
        /// The buttons are tested in a fixed order: Disabled, then Enabled, then
        /// FromVisualStudioOnly, and the first checked one wins. The designer checks
        /// FromVisualStudioOnly at start, so the exception is only reached if code clears all three
        /// buttons.
        /// </summary>
        private DebuggerExtensionsMode GetDebuggerExtensionsMode()
        {
            if (this.disableDebuggingExtensionsRadioButton.Checked)
            {
                return DebuggerExtensionsMode.Disabled;
            }
            else if (this.enableDebuggingExtensionsRadioButton.Checked)
            {
                return DebuggerExtensionsMode.Enabled;
            }
            else if (this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.Checked)
            {
                return DebuggerExtensionsMode.FromVisualStudioOnly;
            }
            else
            {
                throw new InvalidOperationException("Unknown debugger extension mode.");
            }
        }

        /// <summary>
        /// All three buttons are set explicitly so that exactly one stays checked. Each assignment
        /// that changes a button's state raises CheckedChanged, so loading also fires
        /// PropertiesChanged.
        /// </summary>
        private void SetDebuggerExtensionsMode(DebuggerExtensionsMode mode)
        {
            switch ( mode )
            {
                case DebuggerExtensionsMode.Disabled:
                    this.disableDebuggingExtensionsRadioButton.Checked = true;
                    this.enableDebuggingExtensionsRadioButton.Checked = false;
                    this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.Checked = false;
                    break;
                case DebuggerExtensionsMode.Enabled:
                    this.disableDebuggingExtensionsRadioButton.Checked = false;
                    this.enableDebuggingExtensionsRadioButton.Checked = true;
                    this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.Checked = false;
                    break;
                case DebuggerExtensionsMode.FromVisualStudioOnly:
                    this.disableDebuggingExtensionsRadioButton.Checked = false;
                    this.enableDebuggingExtensionsRadioButton.Checked = false;
                    this.fromVisualStudioOnlyDebuggingExtensionsRadioButton.Checked = true;
                    break;
                // Any value outside the three members, such as an integer cast to the enum, ends
                // here.
                default:
                    throw new ArgumentOutOfRangeException("mode", 
                        string.Format(CultureInfo.InvariantCulture, "Unknown value {0}.", mode));
            }
        }

        private void SolutionWideBuildEnabledCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            this.OnPropertiesChanged();
        }

        private void helpLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.SolutionWideHelp, "SolutionProperties", null);
        }

        private void OnDebuggingExtensionsRadioButtonCheckedChanged( object sender, EventArgs e )
        {
            this.OnPropertiesChanged();
        }

        private void debuggingExtensionLinkLabel_LinkClicked( object sender, LinkLabelLinkClickedEventArgs e )
        {
            WebBrowser.OpenUrl(Links.DebuggingExtensions, "SolutionProperties", null);
        }
    }
}
