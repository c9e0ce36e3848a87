/*
 * A WPF control that shows and edits the problem-reporting settings. Three radio buttons map to
 * the ReportingAction values, and a check box with a text box holds an email address; all of them
 * are read from and written to UserSettings. Load copies the settings into the controls, and
 * Update and the text handler write the user's changes back. Reload refreshes UserSettings and
 * then runs Load. When the control is loaded, a hook on its host window answers WM_GETDLGCODE so
 * that keys reach the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;

namespace PostSharp.Settings.Ceip
{
    /// <summary>
    /// Interaction logic for ProblemReportingOptionsControl.xaml
    /// </summary>
    [ThreadAffine]
    public partial class ProblemReportingOptionsControl : UserControl
    {
        /// <summary>
        /// Win32 dialog-code flags that the hook returns together; OR-ed they give 0x0089.
        /// </summary>
        private const uint DLGC_WANTARROWS = 0x0001;
        private const uint DLGC_HASSETSEL = 0x0008;
        private const uint DLGC_WANTCHARS = 0x0080;

        private const uint WM_GETDLGCODE = 0x0087;

        public ProblemReportingOptionsControl()
        {
            this.Loaded += ( _, __ ) =>
            {
                if ( PresentationSource.FromVisual( this ) is HwndSource hwnd )
                {
                    // The hook is added only when the control sits in an HwndSource; otherwise the
                    // Loaded handler does nothing.
                    hwnd.AddHook( this.ChildHwndSourceHook );
                }
            };

            this.InitializeComponent();

            // We move this initialization task in the dispatcher so it will be executed after OnApplyTemplate().
            this.Dispatcher.BeginInvoke( (Action) this.Load );
        }

        private IntPtr ChildHwndSourceHook( IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled )
        {
            if ( msg == WM_GETDLGCODE )
            {
                // Marking the message handled keeps the host from answering it. The returned flags
                // tell the dialog that the control wants arrow keys and characters and handles
                // selection messages.
                handled = true;
                return new IntPtr( DLGC_WANTARROWS | DLGC_WANTCHARS | DLGC_HASSETSEL );
            }

            // Every other message passes through unhandled.
            return IntPtr.Zero;
        }

        /// <summary>
        /// True while Load sets the controls. The Checked and TextChanged events it raises then
        /// return early instead of writing back to UserSettings.
        /// </summary>
        private bool isLoading;

        private void Load()
        {
            try
            {
                this.isLoading = true;
                // A value outside these three cases leaves all buttons as they are.
                switch ( UserSettings.ErrorReportingAction )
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

                // Configure email address
                if ( !string.IsNullOrEmpty( UserSettings.Email ) )
                {
                    // When the stored email is empty, neither the check box nor the text box is
                    // touched.
                    this.emailCheckBox.IsChecked = true;
                    this.emailTextBox.Text = UserSettings.Email ?? "";
                }
            }
            finally
            {
                // The flag is cleared in finally, so it resets even if reading a setting throws.
                this.isLoading = false;
            }
        }

        public void Reload()
        {
            // Settings are refreshed first so that Load shows the stored values.
            UserSettings.Refresh();
            this.Load();
        }

        private void Update()
        {
            if ( this.isLoading )
                return;

            if ( this.askAlwaysRadioButton.IsChecked == true )
            {
                UserSettings.ErrorReportingAction = ReportingAction.Ask;
                this.emailCheckBox.IsEnabled = true;
            }
            else if ( this.autoRadioButton.IsChecked == true )
            {
                UserSettings.ErrorReportingAction = ReportingAction.Yes;
                this.emailCheckBox.IsEnabled = true;
            }
            else if ( this.neverRadioButton.IsChecked == true )
            {
                UserSettings.ErrorReportingAction = ReportingAction.No;
                // Choosing Never unchecks and disables the email box. Ask and Yes only enable it
                // again and leave it unchecked.
                this.emailCheckBox.IsChecked = false;
                this.emailCheckBox.IsEnabled = false;
            }
        }

        /// <summary>
        /// All three handlers call Update, which checks every button in turn, so it does not matter
        /// which one fired.
        /// </summary>
        private void AskAlwaysRadioButton_OnChecked( object sender, RoutedEventArgs e )
        {
            this.Update();
        }

        private void NeverRadioButton_OnChecked( object sender, RoutedEventArgs e )
        {
            this.Update();
        }

        private void AutoRadioButton_OnChecked( object sender, RoutedEventArgs e )
        {
            this.Update();
        }

        private void EmailTextBox_OnTextChanged( object sender, TextChangedEventArgs e )
        {
            if ( this.isLoading )
                return;

            // Every text change is written to UserSettings at once.
            UserSettings.Email = this.emailTextBox.Text;
        }

        private void ReadMoreHyperlink_OnClick( object sender, RoutedEventArgs e )
        {
            WebBrowser.OpenUrl( Links.ErrorReportingTerms, "options" );
        }

    }
}
