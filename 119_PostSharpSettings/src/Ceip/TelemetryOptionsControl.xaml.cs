/*
 * Shows the exception, performance-problem and usage reporting choices as three radio-button
 * groups and keeps them in step with the shared user settings. Load copies the settings into the
 * buttons with isLoading set, so Checked events raised by those assignments reach Save and return
 * at once. Save writes the checked buttons back with isSaving set, so the settings'
 * PropertyChanged notification does not reload the buttons during the write. The constructor
 * queues the first Load on the dispatcher and subscribes to settings changes. Once loaded, the
 * control hooks its hosting window so that WM_GETDLGCODE is answered with a request for character
 * and arrow keys.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using PostSharp.Settings.Abstractions;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Xaml;
using PostSharp.Settings.Utilities;

namespace PostSharp.Settings.Ceip
{
    [ThreadAffine]
    public partial class TelemetryOptionsControl : UserControl, IDispatcherObject
    {
        /// <summary>
        /// Window-message flags ORed together as the WM_GETDLGCODE reply: 0x0080 | 0x0008 | 0x0001
        /// = 0x0089.
        /// </summary>
        private const uint DLGC_WANTARROWS = 0x0001, DLGC_HASSETSEL = 0x0008, DLGC_WANTCHARS = 0x0080;
        private const uint WM_GETDLGCODE = 0x0087;

        /// <summary>
        /// True only while Load sets the buttons; Save checks it so that changes made by code are
        /// not written back to the settings.
        /// </summary>
        private bool isLoading;
        /// <summary>
        /// True only while Save writes the settings; OnSettingsChanged checks it so that each
        /// setter's change notification does not reload the buttons while Save is still reading
        /// them.
        /// </summary>
        private bool isSaving;

        /// <summary>
        /// Computed once in the constructor, so a later change to AffectedProductNames is not
        /// reflected here.
        /// </summary>
        public string AffectedProductNamesWithDot { get; }

        public TelemetryOptionsControl()
        {
            this.AffectedProductNamesWithDot = SettingsServices.Instance.UserSettings.AffectedProductNames + ".";
            // The hook is added on Loaded because the control has no presentation source before it
            // is connected to a window.
            this.Loaded += ( _, __ ) => this.OnControlLoaded();
            this.InitializeComponent();
            // Queued at Normal priority instead of being called directly, so the first Load runs
            // after the constructor returns.
            this.Dispatcher.BeginInvoke( DispatcherPriority.Normal, new Action( this.Load ) );
            ((INotifyPropertyChanged) SettingsServices.Instance.UserSettings).PropertyChanged += this.OnSettingsChanged;
        }

        /// <summary>
        /// Intercepts messages arriving through the <see cref="HwndSource" /> that hosts this control,
        /// so that the control receives character and arrow keys.
        /// </summary>
        private IntPtr OnChildHwndSourceMsg( IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled )
        {
            switch ( msg )
            {
                // The constant is a uint while msg is an int, hence the unchecked cast.
                case unchecked( (int) WM_GETDLGCODE ):

                    // Keyboard input messages
                    handled = true;
                    return new IntPtr( DLGC_WANTCHARS | DLGC_HASSETSEL | DLGC_WANTARROWS );


            }

            // Every other message falls through with handled left false, so the window processes
            // it normally.
            return IntPtr.Zero;
        }

        private void OnControlLoaded()
        {
            // FromVisual returns null when the control is not connected to a source, and the cast
            // yields null for a non-HwndSource; in either case no hook is added.
            var hwndSource = PresentationSource.FromVisual( this ) as HwndSource;
            if( hwndSource != null )
            {
                hwndSource.AddHook( this.OnChildHwndSourceMsg );
            }
        }

        /// <summary>
        /// The Dispatched aspect runs this handler on the control's dispatcher, so it may set the
        /// buttons even when PropertyChanged is raised on another thread.
        /// </summary>
        [Dispatched]
        private void OnSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!this.isSaving)
            {
                this.Load();
            }
        }

        /// <summary>
        /// Loads the UI control from the configuration.
        /// </summary>
        private void Load()
        {
            try
            {
                this.isLoading = true;

                // Every button is cleared first, so a value that matches no case below leaves its
                // group with nothing checked.
                this.askAlwaysRadioButton.IsChecked = false;
                this.autoRadioButton.IsChecked = false;
                this.neverRadioButton.IsChecked = false;

                this.askAlwaysPerformanceRadioButton.IsChecked = false;
                this.autoPerformanceRadioButton.IsChecked = false;
                this.neverPerformanceRadioButton.IsChecked = false;

                this.ceipNoRadioButton.IsChecked = false;
                this.ceipYesRadioButton.IsChecked = false;

                switch (SettingsServices.Instance.UserSettings.ExceptionReportingAction)
                {
                    case AbstractReportingAction.AskAlways:
                        this.askAlwaysRadioButton.IsChecked = true;
                        break;
                    case AbstractReportingAction.Auto:
                        this.autoRadioButton.IsChecked = true;
                        break;
                    case AbstractReportingAction.Never:
                        this.neverRadioButton.IsChecked = true;
                        break;
                }

                switch (SettingsServices.Instance.UserSettings.PerformanceProblemReportingAction)
                {
                    case AbstractReportingAction.AskAlways:
                        this.askAlwaysPerformanceRadioButton.IsChecked = true;
                        break;
                    case AbstractReportingAction.Auto:
                        this.autoPerformanceRadioButton.IsChecked = true;
                        break;
                    case AbstractReportingAction.Never:
                        this.neverPerformanceRadioButton.IsChecked = true;
                        break;
                }

                // Only Never and Auto are mapped here; for example, AskAlways leaves both usage
                // buttons unchecked.
                switch (SettingsServices.Instance.UserSettings.UsageReportingAction)
                {
                    case AbstractReportingAction.Never:
                        this.ceipNoRadioButton.IsChecked = true;
                        break;
                    case AbstractReportingAction.Auto:
                        this.ceipYesRadioButton.IsChecked = true;
                        break;
                }
            }
            finally
            {
                // Cleared in finally so that an exception during Load does not leave Save
                // permanently disabled.
                this.isLoading = false;
            }
        }

        /// <summary>
        /// Calls Refresh on the settings before Load, so the buttons show the refreshed values.
        /// </summary>
        public void Reload()
        {
            SettingsServices.Instance.UserSettings.Refresh();
            this.Load();
        }

        /// <summary>
        /// Saves the UI control to the configuration
        /// </summary>
        private void Save()
        {
            // Returns early for Checked events raised by Load's own assignments.
            if (this.isLoading)
            {
                return;
            }

            this.isSaving = true;

            try
            {
                // Within each group, the first checked button in this order decides the value; if
                // none is checked, that setting keeps its previous value.
                if (this.askAlwaysRadioButton.IsChecked.Value)
                {
                    SettingsServices.Instance.UserSettings.ExceptionReportingAction =
                        AbstractReportingAction.AskAlways;
                }
                else if (this.autoRadioButton.IsChecked.Value)
                {
                    SettingsServices.Instance.UserSettings.ExceptionReportingAction = AbstractReportingAction.Auto;
                }
                else if (this.neverRadioButton.IsChecked.Value)
                {
                    SettingsServices.Instance.UserSettings.ExceptionReportingAction = AbstractReportingAction.Never;
                }

                if (this.askAlwaysPerformanceRadioButton.IsChecked.Value)
                {
                    SettingsServices.Instance.UserSettings.PerformanceProblemReportingAction =
                        AbstractReportingAction.AskAlways;
                }
                else if (this.autoPerformanceRadioButton.IsChecked.Value)
                {
                    SettingsServices.Instance.UserSettings.PerformanceProblemReportingAction =
                        AbstractReportingAction.Auto;
                }
                else if (this.neverPerformanceRadioButton.IsChecked.Value)
                {
                    SettingsServices.Instance.UserSettings.PerformanceProblemReportingAction =
                        AbstractReportingAction.Never;
                }

                // Usage has only two buttons, mapped to Auto for yes and Never for no.
                if (this.ceipYesRadioButton.IsChecked.Value)
                {
                    SettingsServices.Instance.UserSettings.UsageReportingAction = AbstractReportingAction.Auto;
                }
                else if (this.ceipNoRadioButton.IsChecked.Value)
                {
                    SettingsServices.Instance.UserSettings.UsageReportingAction = AbstractReportingAction.Never;
                }
            }
            finally
            {
                // Reset in finally so that an exception thrown by a setter does not stop later
                // settings changes from reloading the control.
                this.isSaving = false;
            }
        }

        /// <summary>
        /// Handles the Checked event of the <see cref="RadioButton"/> controls.
        /// </summary>
        private void OnRadioButtonChecked(object sender, RoutedEventArgs e) => this.Save();

        /// <summary>
        /// Handles the Click event of the <see cref="Hyperlink"/> controls.
        /// </summary>
        private void OnReadMoreHyperlinkClick(object sender, RoutedEventArgs e)
            => WebBrowser.OpenUrl(SettingsServices.Instance.WebLinks.ErrorReportingTerms, "options", null);

        /// <summary>
        /// Handles the Click event of the <see cref="Hyperlink"/> controls.
        /// </summary>
        private void OnResetDeviceIdHyperlinkClick(object sender, RoutedEventArgs e)
            => SettingsServices.Instance.UserSettings.ResetDeviceId();

        /// <summary>
        /// Implemented explicitly, so IDispatcherObject callers get the dispatcher from
        /// SettingsUIHooks, while this.Dispatcher still refers to the WPF property.
        /// </summary>
        IDispatcher IDispatcherObject.Dispatcher => SettingsUIHooks.GetWpfDispatcher();
    }
}
