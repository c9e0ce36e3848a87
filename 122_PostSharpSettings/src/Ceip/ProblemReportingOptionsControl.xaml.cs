/*
 * Binds two groups of three radio buttons to the user's problem reporting settings: one group for
 * new exceptions and one for performance problems. Load copies the stored settings into the
 * buttons. Every Checked handler calls Update, which writes the whole button state back, and the
 * isLoading flag keeps Load's own changes from being written back. Reload re-reads the stored
 * settings before loading. Once the control is loaded inside a Win32 window, a message hook asks
 * the host dialog to pass arrow keys and characters through to it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Ceip
{
    /// <summary>
    /// Interaction logic for ProblemReportingOptionsControl.xaml
    /// </summary>
    [ThreadAffine]
    public partial class ProblemReportingOptionsControl : UserControl
    {
        /// <summary>
        /// Load is queued on the dispatcher instead of being called directly, so it runs after the
        /// constructor returns and after InitializeComponent has built the buttons.
        /// </summary>
        public ProblemReportingOptionsControl()
        {
            this.Loaded += (_, _) => this.OnControlLoaded();
            InitializeComponent();
            this.Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new Action(this.Load) );
        }


        // https://docs.microsoft.com/en-us/windows/win32/dlgbox/wm-getdlgcode
        private const uint DLGC_WANTARROWS = 0x0001;    // Control wants arrow keys
        private const uint DLGC_HASSETSEL = 0x0008;     // Understands EM_SETSEL message
        private const uint DLGC_WANTCHARS = 0x0080;     // Control wants WM_CHAR messages
        private const uint WM_GETDLGCODE = 0x0087;      // Custom or dialog get dialog code

        /// <summary>
        /// Replies to WM_GETDLGCODE with the arrow, character and selection flags, so the host
        /// dialog delivers those keys to this control instead of using them for dialog navigation.
        /// Any other message returns zero with handled left false, so normal processing continues.
        /// </summary>
        private IntPtr OnChildHwndSourceMsg(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case (int)WM_GETDLGCODE:
                    handled = true;
                    return (IntPtr)(DLGC_WANTARROWS | DLGC_WANTCHARS | DLGC_HASSETSEL);

                default:
                    return IntPtr.Zero;
            }
        }


        private void OnControlLoaded()
        {
            // The hook can only be added when the control sits in an HwndSource; in any other
            // presentation source nothing is hooked.
            if (PresentationSource.FromVisual(this) is HwndSource hwndSource)
            {
                hwndSource.AddHook(OnChildHwndSourceMsg);
            }
        }

        /// <summary>
        /// True only while Load runs. Update checks it so that the Checked events raised by Load's
        /// own assignments do not write settings back.
        /// </summary>
        private bool isLoading;

        private void Load()
        {
            try
            {
                this.isLoading = true;
                // All six buttons are cleared first, so a stored value that matches no case leaves
                // its group with nothing checked.
                this.askAlwaysRadioButton.IsChecked = false;
                this.autoRadioButton.IsChecked = false;
                this.neverRadioButton.IsChecked = false;
                this.askAlwaysPerformanceRadioButton.IsChecked = false;
                this.autoPerformanceRadioButton.IsChecked = false;
                this.neverPerformanceRadioButton.IsChecked = false;

                // When the overall action is Ask, each group shows its own stored action. Auto or
                // Never overrides both groups; for example, Never checks both Never buttons
                // whatever the per-kind values are.
                switch (Sdk.User.UserSettings.ErrorReportingAction)
                {
                    case Sdk.User.ReportingAction.Ask:
                        switch (Sdk.User.UserSettings.NewExceptionReportingAction)
                        {
                            case Sdk.User.ReportingAction.Ask:
                                this.askAlwaysRadioButton.IsChecked = true;
                                break;

                            case Sdk.User.ReportingAction.Auto:
                                this.autoRadioButton.IsChecked = true;
                                break;

                            case Sdk.User.ReportingAction.Never:
                                this.neverRadioButton.IsChecked = true;
                                break;
                        }

                        switch (Sdk.User.UserSettings.NewPerformanceProblemReportingAction)
                        {
                            case Sdk.User.ReportingAction.Ask:
                                this.askAlwaysPerformanceRadioButton.IsChecked = true;
                                break;

                            case Sdk.User.ReportingAction.Auto:
                                this.autoPerformanceRadioButton.IsChecked = true;
                                break;

                            case Sdk.User.ReportingAction.Never:
                                this.neverPerformanceRadioButton.IsChecked = true;
                                break;
                        }
                        break;

                    case Sdk.User.ReportingAction.Auto:
                        this.autoPerformanceRadioButton.IsChecked = true;
                        this.autoRadioButton.IsChecked = true;
                        break;

                    case Sdk.User.ReportingAction.Never:
                        this.neverPerformanceRadioButton.IsChecked = true;
                        this.neverRadioButton.IsChecked = true;
                        break;

                }
            }
            finally
            {
                // Reset in finally, so an exception during loading cannot leave Update permanently
                // disabled.
                this.isLoading = false;
            }
        }

        public void Reload()
        {
            // Settings are refreshed before Load copies them into the buttons.
            Sdk.User.UserSettings.Refresh();
            this.Load();
        }


        private void Update()
        {
            if (this.isLoading) return;

            // The overall action is always set to Ask, which is the case in which Load reads the
            // two per-kind values. For example, checking Auto for exceptions stores Ask overall
            // and Auto for new exceptions, and the performance group keeps its own value.
            Sdk.User.UserSettings.ErrorReportingAction = Sdk.User.ReportingAction.Ask;

            // Update the new error reporting action.
            if ( this.askAlwaysRadioButton.IsChecked!.Value )
            {
                Sdk.User.UserSettings.NewExceptionReportingAction = Sdk.User.ReportingAction.Ask;
            } else if ( this.autoRadioButton.IsChecked!.Value )
            {
                Sdk.User.UserSettings.NewExceptionReportingAction = Sdk.User.ReportingAction.Auto;
            } else if ( this.neverRadioButton.IsChecked!.Value )
            {
                // If none of the three exception buttons is checked, the stored exception action
                // is left as it was.
                Sdk.User.UserSettings.NewExceptionReportingAction = Sdk.User.ReportingAction.Never;
            }

            // Update the new performance problem reporting action.
            if ( this.askAlwaysPerformanceRadioButton.IsChecked!.Value )
            {
                Sdk.User.UserSettings.NewPerformanceProblemReportingAction = Sdk.User.ReportingAction.Ask;
            } else if ( this.autoPerformanceRadioButton.IsChecked!.Value )
            {
                Sdk.User.UserSettings.NewPerformanceProblemReportingAction = Sdk.User.ReportingAction.Auto;
            } else if ( this.neverPerformanceRadioButton.IsChecked!.Value )
            {
                Sdk.User.UserSettings.NewPerformanceProblemReportingAction = Sdk.User.ReportingAction.Never;
            }
        }

        /// <summary>
        /// Each handler runs the same Update, which rereads all six buttons instead of only the
        /// sender.
        /// </summary>
        private void OnAskAlwaysRadioButtonChecked(object sender, RoutedEventArgs e)
        {
            this.Update();
        }

        private void OnNeverRadioButtonChecked(object sender, RoutedEventArgs e)
        {
            this.Update();
        }

        private void OnAutoRadioButtonChecked(object sender, RoutedEventArgs e)
        {
            this.Update();
        }

        private void OnReadMoreHyperlinkClick(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.ErrorReportingTerms, "options");
        }
    }
}
