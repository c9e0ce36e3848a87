/*
 * Shows and edits the user's problem-reporting preferences as two groups of three radio buttons,
 * one for exceptions and one for performance problems. Load reads User.UserSettings into the
 * buttons while isLoading is set. The Checked handlers call Update, which writes the buttons back
 * to the settings unless a load is in progress. Reload refreshes the settings before loading. Once
 * the control is loaded, a hook on its window source claims keyboard input so that arrow keys and
 * typed characters reach its controls.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using User = PostSharp.Sdk.User;


namespace PostSharp.Settings.Ceip
{
    /// <summary>
    /// Interaction logic for ProblemReportingOptionsControl.xaml
    /// </summary>
    [ThreadAffine]
    public partial class ProblemReportingOptionsControl : UserControl
    {
        // Fix to allow modifying ComboBox value through keyboard
        // http://connect.microsoft.com/VisualStudio/feedback/details/762142/tab-button-on-dropdown-control-with-combobox
        // http://stackoverflow.com/questions/12193103/wpf-itemscontrol-with-combobox-problem-when-editing-through-keyboard-its-not
        private const uint DLGC_WANTARROWS = 0x0001;
        private const uint DLGC_HASSETSEL = 0x0008;
        private const uint DLGC_WANTCHARS = 0x0080;
        /// <summary>
        /// Win32 message a window receives to ask which keyboard input a child wants to handle
        /// itself; the DLGC values above are combined into the answer in OnChildHwndSourceMsg.
        /// </summary>
        private const uint WM_GETDLGCODE = 0x0087;
        /// <summary>
        /// Set only while Load runs, so that Update ignores Checked events raised by Load's own
        /// assignments instead of writing half-set buttons back to the settings.
        /// </summary>
        private bool isLoading;

        public ProblemReportingOptionsControl()
        {
            // The hook needs a presentation source, which exists only once the control is shown in
            // a window, so it is added on Loaded rather than here.
            this.Loaded += ( sender, args ) => this.OnControlLoaded();
            this.InitializeComponent();
            // Load is queued on the dispatcher rather than called directly, so it runs after the
            // constructor has returned.
            this.Dispatcher.BeginInvoke( DispatcherPriority.Normal, new Action( this.Load ) );
        }

        private IntPtr OnChildHwndSourceMsg( IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled )
        {
            // Answering this message with handled set overrides the window's default dialog
            // processing, which would otherwise keep arrow keys and characters for navigation;
            // every other message returns zero with handled left false, so normal processing
            // continues.
            if (msg == (int) WM_GETDLGCODE)
            {
                handled = true;
                return new IntPtr(DLGC_WANTCHARS | DLGC_WANTARROWS | DLGC_HASSETSEL);
            }
            return IntPtr.Zero;
        }


        private void OnControlLoaded()
        {
            // FromVisual gives null when the control is not in a window, and the source may be
            // something other than an HwndSource; in either case no hook is added.
            var parent = PresentationSource.FromVisual( this ) as HwndSource;
            if ( parent != null )
            {
                parent.AddHook( OnChildHwndSourceMsg );
            }
        }


        private void Load()
        {
            try
            {
                this.isLoading = true;

                // All six buttons are cleared first, so a setting value that matches no case
                // leaves nothing checked instead of keeping an earlier choice.
                this.askAlwaysRadioButton.IsChecked = false;
                this.autoRadioButton.IsChecked = false;
                this.neverRadioButton.IsChecked = false;

                this.askAlwaysPerformanceRadioButton.IsChecked = false;
                this.autoPerformanceRadioButton.IsChecked = false;
                this.neverPerformanceRadioButton.IsChecked = false;

                var errorReportingAction = User.UserSettings.ErrorReportingAction;
                // Ask means the choice is made per category, so each group reflects its own
                // setting; Yes or No applies to both groups at once. For example,
                // ErrorReportingAction Yes checks both auto buttons regardless of the per-category
                // values.
                switch (errorReportingAction)
                {
                    case User.ReportingAction.Ask:
                        switch (User.UserSettings.NewExceptionReportingAction)
                        {
                            case User.ReportingAction.Ask:
                                this.askAlwaysRadioButton.IsChecked = true;
                                break;
                            case User.ReportingAction.Yes:
                                this.autoRadioButton.IsChecked = true;
                                break;
                            case User.ReportingAction.No:
                                this.neverRadioButton.IsChecked = true;
                                break;
                        }

                        switch (User.UserSettings.NewPerformanceProblemReportingAction)
                        {
                            case User.ReportingAction.Ask:
                                this.askAlwaysPerformanceRadioButton.IsChecked = true;
                                break;
                            case User.ReportingAction.Yes:
                                this.autoPerformanceRadioButton.IsChecked = true;
                                break;
                            case User.ReportingAction.No:
                                this.neverPerformanceRadioButton.IsChecked = true;
                                break;
                        }

                        break;

                    case User.ReportingAction.Yes:
                        this.autoPerformanceRadioButton.IsChecked = true;
                        this.autoRadioButton.IsChecked = true;
                        break;

                    case User.ReportingAction.No:
                        this.neverPerformanceRadioButton.IsChecked = true;
                        this.neverRadioButton.IsChecked = true;
                        break;
                }
            }
            finally
            {
                // Reset in finally, so an exception while reading the settings cannot leave Update
                // permanently disabled.
                this.isLoading = false;
            }
        }


        /// <summary>
        ///     Reloads the current page from the global settings.
        /// </summary>
        public void Reload()
        {
            // Refresh rereads the stored settings, so Load shows values that were changed outside
            // this control.
            User.UserSettings.Refresh();
            this.Load();
        }


        private void Update()
        {
            if ( this.isLoading )
            {
                return;
            }

            // Writing Ask on every change turns a global Yes or No into per-category mode. For
            // example, a global No loads as two never buttons; switching exceptions to auto then
            // stores Ask, exception Yes and performance No.
            User.UserSettings.ErrorReportingAction = User.ReportingAction.Ask;

            // Within each group the first checked button wins; if none is checked, that category's
            // setting is left as it was.
            if ( this.askAlwaysRadioButton.IsChecked.Value)
            {
                User.UserSettings.NewExceptionReportingAction = User.ReportingAction.Ask;
            }
            else if (this.autoRadioButton.IsChecked.Value)
            {
                User.UserSettings.NewExceptionReportingAction = User.ReportingAction.Yes;
            }
            else if (this.neverRadioButton.IsChecked.Value)
            {
                User.UserSettings.NewExceptionReportingAction = User.ReportingAction.No;
            }

            if (this.askAlwaysPerformanceRadioButton.IsChecked.Value)
            {
                User.UserSettings.NewPerformanceProblemReportingAction = User.ReportingAction.Ask;
            }
            else if (this.autoPerformanceRadioButton.IsChecked.Value)
            {
                User.UserSettings.NewPerformanceProblemReportingAction = User.ReportingAction.Yes;
            }
            else if (this.neverPerformanceRadioButton.IsChecked.Value)
            {
                User.UserSettings.NewPerformanceProblemReportingAction = User.ReportingAction.No;
            }
        }


        /// <summary>
        /// Each Checked handler calls Update, which re-reads all six buttons rather than only the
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
            // Opens the error-reporting terms in a browser, passing "options" as the second
            // argument.
            WebBrowser.OpenUrl(Links.ErrorReportingTerms, "options");
        }
    }
}
