/*
 * View model for a WPF license-management screen. Update rebuilds the license list, the heading
 * text, the trial-offer visibility and the option flags from a freshly loaded
 * SharedUserLicenseManager and from UserSettings. It then subscribes to the manager's Changed
 * event, so later changes re-run Update. The register and trial actions show modal wizard dialogs
 * and call Update once they close. SaveSettings writes the option flags back, except per-usage
 * counting, which its toggle action writes at once.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Xaml;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.User;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace PostSharp.Settings.Licensing
{
    [DependencyObjectInstanceAspect]
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal class LicenseManagerView
    {
        public string IntroductionText { get; private set; }

        [Reference]
        public SharedUserLicenseManager LicenseManager { get; private set; }

        [Child]
        public AdvisableCollection<LicenseView> Licenses { get; private set; }

        public Visibility TryUltimateVisibility { get; private set; }

        public bool WarnAboutSubscriptionExpiration { get; set; }

        public bool WarnAboutLicenseExpiration { get; set; }

        public bool DisplayCopyrightNotices { get; set; }

        public bool PerUsageLicensingCountingEnabled { get; set; }

        [Reference] private readonly DependencyObject parentControl;

        public LicenseManagerView(DependencyObject parentControl)
        {
            this.parentControl = parentControl;
        }

        public void Update()
        {
            // Detach from the previous manager before replacing it; otherwise the old instance
            // would keep this view referenced and still call Update on its own changes.
            if (this.LicenseManager != null)
                this.LicenseManager.Changed -= this.OnLicenseManagerChanged;

            this.LicenseManager = new SharedUserLicenseManager();
            this.LicenseManager.LoadUserLicenses();

            // A new collection is built on every Update, with one LicenseView per loaded license,
            // each given this view and the parent control.
            this.Licenses = new AdvisableCollection<LicenseView>();
            this.Licenses.AddRange( this.LicenseManager.UserLicenses.Select( license => new LicenseView( license, this, this.parentControl ) ) );

            // For example, 0 licenses gives the "haven't registered" text, 1 gives the singular
            // form, and 3 gives "You have 3 licenses:".
            if (this.Licenses.Count == 0)
                this.IntroductionText = "You haven't registered any license key.";
            else if (this.Licenses.Count == 1)
                this.IntroductionText = "You have 1 license:";
            else
                this.IntroductionText = $"You have {this.Licenses.Count} licenses:";

            // Visible only when no license counts as ultimate; with no licenses at all, All
            // returns true, so the trial offer is shown.
            this.TryUltimateVisibility =
                this.LicenseManager.UserLicenses.All( l => !IsUltimateLicense( l ) ) ?
                Visibility.Visible : Visibility.Collapsed;

            // Refreshed before reading so values stored since the last Update are picked up.
            UserSettings.Refresh();
            this.WarnAboutSubscriptionExpiration = UserSettings.WarnAboutSubscriptionExpiration;
            this.WarnAboutLicenseExpiration = UserSettings.WarnAboutLicenseExpiration;
            this.DisplayCopyrightNotices = UserSettings.DisplayCopyrightNotices;
            this.PerUsageLicensingCountingEnabled = UserSettings.PerUsageLicensingCountingEnabled;

            // Subscribed only after all state above is rebuilt, so a change event cannot run
            // against a half-built view.
            this.LicenseManager.Changed += this.OnLicenseManagerChanged;
        }

        /// <summary>
        /// A license-server entry always counts. Project counts for any license type, Suite only
        /// for the listed types, and every other product or Suite type does not.
        /// </summary>
        private static bool IsUltimateLicense( LicenseConfiguration license )
        {
            if ( license.IsLicenseServerUrl )
                return true;

            switch ( license.License.Product )
            {
                case LicensedProduct.Project:
                    return true;
                case LicensedProduct.Suite:
                    switch ( license.License.LicenseType )
                    {
                        case LicenseType.Educational:
                        case LicenseType.Evaluation:
                        case LicenseType.Personal:
                        case LicenseType.Professional:
                        case LicenseType.Trial:
                        case LicenseType.Ultimate:
                            return true;
                        default:
                            return false;
                    }
                default:
                    return false;
            }
        }

        [Command]
        public ICommand CheckoutLicenseCommand { get; private set; }

        private void CheckoutLicense()
        {
            WebBrowser.OpenUrl( Links.CompareEditions, type: "options" );
        }

        [Command]
        public ICommand RegisterLicenseCommand { get; private set; }

        private void RegisterLicense()
        {
            // Obtain the main window handle and try to set it as an owner of the license window.
            // We cannot obtain the main window handle by WPF tools because it is not guaranteed that
            // VS is not calling us in a non-UI thread.
            var hWnd = IntPtr.Zero;
            // Any failure leaves the handle at zero, which triggers the fallback below.
            try
            {
                // Use native API.
                hWnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch
            {
                // Swallow.
            }

            // Fallback: use the handle of the WPF window that hosts the parent control.
            if ( hWnd == IntPtr.Zero )
            {
                // Try to find out the main window.
                hWnd = new WindowInteropHelper( Window.GetWindow( this.parentControl ) ).Handle;
            }

            var window = new Wizard.WizardWindow( new[] { new LicenseProcess( addPostSharp: true, singleLicense: false ) } )
            {
                Title = "Register a license"
            };

            // The helper is not kept; setting Owner attaches the dialog to the native window so it
            // stays above it. A zero handle leaves it without an owner.
            new WindowInteropHelper(window) {Owner = hWnd};
            window.ShowDialog();
            // Reload after the dialog closes so newly registered licenses appear.
            this.Update();
        }

        [Command]
        public ICommand TryUltimateCommand { get; private set; }

        /// <summary>
        /// The owner handle comes from the caller instead of being looked up as in RegisterLicense.
        /// </summary>
        private void TryUltimate(IntPtr window)
        {
            var wizard = new Wizard.WizardWindow( new Wizard.IWizardProcess[] { new RegisterLicenseProcess( LicenseProcessFlow.StartTrial, true, singleLicense: false ) } )
            {
                Title = "Register a trial license"
            };

            new WindowInteropHelper( wizard ) { Owner = window };
            wizard.ShowDialog();
            this.Update();
        }

        [Command]
        public ICommand TogglePerUsageLicensingCountingEnabledCommand { get; private set; }

        private void TogglePerUsageLicensingCountingEnabled()
        {
            // Written immediately, not deferred to SaveSettings, before
            // PerUsageLicensingCounter.Clean is called.
            UserSettings.PerUsageLicensingCountingEnabled = this.PerUsageLicensingCountingEnabled;
            PerUsageLicensingCounter.Clean();
        }

        [Command]
        public ICommand CreatePerUsageReportCommand { get; private set; }

        private void CreatePerUsageReport()
        {
            // With counting off, the user gets instructions instead of a report.
            if ( !this.PerUsageLicensingCountingEnabled )
            {
                MessageBox.Show("To get your report, enable lines of code counting, rebuild your project(s) and click this link again.",
                    "Counting not enabled", MessageBoxButton.OK, MessageBoxImage.Information );

                return;
            }

            PerUsageLicensingCounter.CreateAndShow();
        }

        /// <summary>
        /// Dispatched because Changed may be raised on another thread, while this ThreadAffine
        /// object must be updated on its own thread.
        /// </summary>
        [Dispatched]
        private void OnLicenseManagerChanged( object sender, EventArgs e )
        {
            this.Update();
        }

        /// <summary>
        /// PerUsageLicensingCountingEnabled is not saved here because its toggle command already
        /// stores it.
        /// </summary>
        public void SaveSettings()
        {
            UserSettings.WarnAboutSubscriptionExpiration = this.WarnAboutSubscriptionExpiration;
            UserSettings.WarnAboutLicenseExpiration = this.WarnAboutLicenseExpiration;
            UserSettings.DisplayCopyrightNotices = this.DisplayCopyrightNotices;
        }

        /// <summary>
        /// Design-time constructor; outside the designer it throws. After Update, the trial offer
        /// is forced visible so the designer shows it whatever licenses are installed.
        /// </summary>
        public LicenseManagerView()
        {
            if ( !DesignerProperties.GetIsInDesignMode( new DependencyObject() ) )
                throw new InvalidOperationException( $"Executing design-time-only constructor of {nameof(LicenseManagerView)} in run-time." );

            this.Update();
            this.TryUltimateVisibility = Visibility.Visible;
        }
    }
}
