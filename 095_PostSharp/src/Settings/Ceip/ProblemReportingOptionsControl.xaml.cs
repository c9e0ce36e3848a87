/*
 * A WPF options control that shows and edits the user's error-reporting choice and optional email,
 * reading from and writing to UserSettings. Load copies the settings into the radio buttons and
 * email box while isLoading is set, so the change handlers that fire during that copy do not write
 * back. Each radio button's Checked handler calls Update, which stores the chosen action and
 * enables or disables the email checkbox. Text changes store the email directly. Once loaded, a
 * hook on the hosting window answers WM_GETDLGCODE.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;

namespace PostSharp.Settings.Ceip
{
    [ThreadAffine]
    public partial class ProblemReportingOptionsControl : UserControl, IAttachable
    {
        public ProblemReportingOptionsControl()
        {
            // The hook is attached on Loaded because a PresentationSource exists only once the
            // control is in a displayed tree. If the host is not an HwndSource, no hook is added.
            this.Loaded += (_,__) =>
            {
                var source = PresentationSource.FromVisual(this) as HwndSource;
                source?.AddHook(ChildHwndSourceHook);
            };
            this.InitializeComponent();

            
            // Queued on the UI thread so that Load runs after the constructor has returned and the
            // XAML elements exist.
            this.Dispatcher.BeginInvoke(new Action(this.Load));
        }

        private const uint DLGC_WANTARROWS = 0x00000001;
        private const uint DLGC_WANTTAB = 0x00000002;
        private const uint DLGC_WANTALLKEYS = 0x00000004;
        private const uint DLGC_HASSETSEL = 0x00000008;
        private const uint DLGC_WANTCHARS = 0x00000080;

        private const uint WM_GETDLGCODE = 0x0087;

        private IntPtr ChildHwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_GETDLGCODE)
            {
                // We'd like keyboard input, please.
                handled = true;

                // Asks for arrows, characters and selection handling but not DLGC_WANTTAB or
                // DLGC_WANTALLKEYS, so Tab is left to the host's dialog navigation.
                return new IntPtr(DLGC_WANTARROWS | DLGC_HASSETSEL | DLGC_WANTCHARS);
            }

            // Any other message stays unhandled, so the window's normal processing continues.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Set only inside Load. It suppresses writes from Update and the email handler while the
        /// controls are filled programmatically.
        /// </summary>
        private bool isLoading;

        private void Load()
        {
            try
            {
                this.isLoading = true;

                // A value other than these three cases leaves the radio buttons unchanged.
                switch (UserSettings.ErrorReportingAction)
                {
                    case ReportingAction.Ask:
                        this.askAlwaysRadioButton.IsChecked = true;
                        this.autoRadioButton.IsChecked = false;
                        this.neverRadioButton.IsChecked = false;
                        break;

                    case ReportingAction.Yes:
                        this.askAlwaysRadioButton.IsChecked = false;
                        this.autoRadioButton.IsChecked = true;
                        this.neverRadioButton.IsChecked = false;
                        break;

                    case ReportingAction.No:
                        this.askAlwaysRadioButton.IsChecked = false;
                        this.autoRadioButton.IsChecked = false;
                        this.neverRadioButton.IsChecked = true;
                        break;
                }


                // An empty or missing email leaves the checkbox and text box as they already are.
                if (!string.IsNullOrEmpty(UserSettings.Email))
                {
                    this.emailCheckBox.IsChecked = true;
                    this.emailTextBox.Text = UserSettings.Email ?? "";
                }
            }
            finally
            {
                // Cleared in finally, so an exception while reading settings cannot leave the
                // control ignoring every later edit.
                this.isLoading = false;
            }
        }

        public void Reload()
        {
            UserSettings.Refresh();
            this.Load();
        }

        private void Update()
        {
            if (this.isLoading)
            {
                return;
            }

            // The first checked button in this order decides the action. If none is checked,
            // nothing is written.
            if (this.askAlwaysRadioButton.IsChecked.Value)
            {
                UserSettings.ErrorReportingAction = ReportingAction.Ask;
                this.emailCheckBox.IsEnabled = true;
            }
            else if (this.autoRadioButton.IsChecked.Value)
            {
                UserSettings.ErrorReportingAction = ReportingAction.Yes;
                this.emailCheckBox.IsEnabled = true;
            }
            else if (this.neverRadioButton.IsChecked.Value)
            {
                UserSettings.ErrorReportingAction = ReportingAction.No;
                // Choosing never also unchecks and disables the email checkbox; the text box
                // content is kept.
                this.emailCheckBox.IsChecked = false;
                this.emailCheckBox.IsEnabled = false;
            }
        }

        private void AskAlwaysRadioButton_OnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            Update();
        }

        private void NeverRadioButton_OnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            Update();
        }

        private void AutoRadioButton_OnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            Update();
        }

        private void EmailTextBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!this.isLoading)
            {
                // Saved on every text change. During Load this is skipped, so filling the box does
                // not write the value back.
                UserSettings.Email = this.emailTextBox.Text;
            }
        }

        private void ReadMoreHyperlink_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.ErrorReportingTerms, "options", null);
        }
    }
}
