namespace PostSharp.Settings.Licensing
{
    using Microsoft.Win32;
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Collections;
    using PostSharp.Patterns.Diagnostics;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.Patterns.Xaml;
    using PostSharp.Settings.Wizard;
    using PostSharp.Sdk;
    using PostSharp.Sdk.CodeModel.Helpers;
    using PostSharp.Sdk.Extensions;
    using PostSharp.Sdk.Extensibility.Licensing;
    using PostSharp.Sdk.User;
    using PostSharp.VisualStudio.Commands;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interop;
    [PostSharp.Patterns.Xaml.DependencyObjectAspect]
    [PostSharp.Patterns.Xaml.DependencyObjectInstanceAspect]
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal class LicenseManagerView
    {
        /// <summary>
        /// Passed to every LicenseView as its parent, and used by RegisterLicense to find an owner
        /// window. It stays null when the design-time constructor is used.
        /// </summary>
        [Reference] readonly DependencyObject parentControl;

        String introductionText;


        SharedUserLicenseManager licenseManager;

        AdvisableCollection<LicenseView> licenses;

        Visibility tryUltimateVisibility;

        bool warnAboutSubscriptionExpiration;

        bool warnAboutLicenseExpiration;

        bool displayCopyrightNotices;

        // ReSharper disable once InconsistentNaming
        bool perUsageLicensingCountingEnabled;

        /// <summary>
        /// Design-time constructor, which throws unless it runs in designer mode. It loads the real
        /// user licenses and then forces the trial link to be visible, overriding whatever Update
        /// chose.
        /// </summary>
        public LicenseManagerView()
        {
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                throw new InvalidOperationException("Executing design-time-only constructor of LicenseManagerView in run-time.");

            this.Update();
            this.TryUltimateVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Run-time constructor, which only stores the parent. It does not call Update, so
        /// Licenses, LicenseManager and the text stay null until Update is called.
        /// </summary>
        public LicenseManagerView(DependencyObject parentControl)
        {
            this.parentControl = parentControl;
        }

        public String IntroductionText
        {
            get { return this.introductionText; }
            private set { this.introductionText = value; }
        }

        [Reference]
        public SharedUserLicenseManager LicenseManager
        {
            get { return this.licenseManager; }
            private set { this.licenseManager = value; }
        }

        [Child]
        public AdvisableCollection<LicenseView> Licenses
        {
            get { return this.licenses; }
            private set { this.licenses = value; }
        }

        public Visibility TryUltimateVisibility
        {
            get { return this.tryUltimateVisibility; }
            private set { this.tryUltimateVisibility = value; }
        }


        public bool WarnAboutSubscriptionExpiration
        {
            get { return this.warnAboutSubscriptionExpiration; }
            set { this.warnAboutSubscriptionExpiration = value; }
        }

        public bool WarnAboutLicenseExpiration
        {
            get { return this.warnAboutLicenseExpiration; }
            set { this.warnAboutLicenseExpiration = value; }
        }

        public bool DisplayCopyrightNotices
        {
            get { return this.displayCopyrightNotices; }
            set { this.displayCopyrightNotices = value; }
        }

        // ReSharper disable once InconsistentNaming
        public bool PerUsageLicensingCountingEnabled
        {
            get { return this.perUsageLicensingCountingEnabled; }
            set { this.perUsageLicensingCountingEnabled = value; }
        }

        public void Update()
        {
            // Detaches the handler from the previous manager before replacing it, so a stale
            // instance can no longer trigger Update.
            if (this.LicenseManager != null)
                this.LicenseManager.Changed -= this.OnLicenseManagerChanged;

            this.LicenseManager = new SharedUserLicenseManager();
            this.LicenseManager.LoadUserLicenses();

            // A new collection replaces the old one rather than being cleared, so the page rebinds
            // to a fresh list on each Update.
            this.Licenses = new AdvisableCollection<LicenseView>();

            this.Licenses.AddRange(this.LicenseManager.UserLicenses.Select((license) => new LicenseView(license, this, this.parentControl)));

            // The count chooses the wording: 0 gives the no-license sentence, 1 gives the singular
            // form, and 3 gives "You have 3 licenses:".
            if (this.Licenses.Count == 0)
                this.IntroductionText = "You haven't registered any license key.";
            else if (this.Licenses.Count == 1)
                this.IntroductionText = "You have 1 license:";
            else
                this.IntroductionText = String.Format("You have {0} licenses:", this.Licenses.Count);


            // The trial link is collapsed as soon as any license counts as ultimate. An empty
            // license list leaves it visible, because All returns true on an empty sequence.
            this.TryUltimateVisibility = this.LicenseManager.UserLicenses.All(l => !IsUltimateLicense(l))
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The four flags are read only after UserSettings.Refresh, so each Update picks up
            // whatever that call loads.
            PostSharp.Sdk.User.UserSettings.Refresh();

            this.WarnAboutSubscriptionExpiration = PostSharp.Sdk.User.UserSettings.WarnAboutSubscriptionExpiration;
            this.WarnAboutLicenseExpiration = PostSharp.Sdk.User.UserSettings.WarnAboutLicenseExpiration;
            this.DisplayCopyrightNotices = PostSharp.Sdk.User.UserSettings.DisplayCopyrightNotices;
            this.PerUsageLicensingCountingEnabled = PostSharp.Sdk.User.UserSettings.PerUsageLicensingCountingEnabled;

            // Subscribing last means any Changed raised while licenses were loading above does not
            // re-enter Update.
            this.LicenseManager.Changed += this.OnLicenseManagerChanged;
        }

        /// <summary>
        /// A license counts as ultimate if it is a license server URL or an Ultimate product. A
        /// PostSharp30 license also counts when its type is one of the six listed, so PostSharp30
        /// with Team counts, while PostSharp30 with any other type does not.
        /// </summary>
        static bool IsUltimateLicense(LicenseConfiguration license) =>
            license.IsLicenseServerUrl || license.License.Product == LicensedProduct.Ultimate ||
                (license.License.Product == LicensedProduct.PostSharp30 && license.License.LicenseType is LicenseType.Enterprise or LicenseType.Team or LicenseType.Education or LicenseType.Startup or LicenseType.Academic or LicenseType.PerUsage);


        [Command]
        public ICommand CheckoutLicenseCommand { get; private set; }

        private void CheckoutLicense()
        {
            // Opens the edition comparison link with the "options" argument.
            WebBrowser.OpenUrl(Links.CompareEditions, "options");
        }

        [Command]
        public ICommand RegisterLicenseCommand { get; private set; }

        private void RegisterLicense()
        {
            // The following block is necessary because the license manager is not working in Visual Studio.
            // It opens a dialog box whose parent is the environment window. Therefore, we have to get the
            // hWnd of this window.
            IntPtr hWnd = IntPtr.Zero;

            // Reading the process main window handle can throw, and any exception is swallowed so
            // that the fallback below is used.
            try
            {
                hWnd = Process.GetCurrentProcess().MainWindowHandle;
            }
            catch
            {
            }

            if (hWnd == IntPtr.Zero)
            {
                // Falls back to the handle of the window that hosts parentControl.
                hWnd = new WindowInteropHelper(Window.GetWindow(this.parentControl)).Handle;
            }

            // End of a workaround.

            WizardWindow uw = new WizardWindow(new LicenseProcess(true, false)) { Title = "Register a license" };

            // Setting the native owner keeps the WPF wizard modal over the host window.
            new WindowInteropHelper(uw).Owner = hWnd;

            uw.ShowDialog();

            // Rebuilds the view after the dialog closes so newly registered licenses appear.
            this.Update();
        }

        [Command]
        public ICommand TryUltimateCommand { get; private set; }

        /// <summary>
        /// Unlike RegisterLicense, this takes the owner window handle directly as the command
        /// parameter instead of looking it up.
        /// </summary>
        private void TryUltimate(IntPtr window)
        {
            WizardWindow uw = new WizardWindow(new RegisterLicenseProcess(LicenseProcessFlow.StartTrial, true, false)) { Title = "Register a trial license" };
            new WindowInteropHelper(uw).Owner = window;

            uw.ShowDialog();

            this.Update();
        }

        [Command]
        public ICommand TogglePerUsageLicensingCountingEnabledCommand { get; private set; }

        // ReSharper disable once InconsistentNaming
        private void TogglePerUsageLicensingCountingEnabled()
        {
            // Writes the property's current value rather than flipping it, then cleans the
            // per-usage counter data.
            UserSettings.PerUsageLicensingCountingEnabled =
                this.PerUsageLicensingCountingEnabled;

            PerUsageLicensingCounter.Clean();
        }

        [Command]
        public ICommand CreatePerUsageReportCommand { get; private set; }

        private void CreatePerUsageReport()
        {
            // While counting is off, the user gets an explanation instead of a report.
            if (!this.PerUsageLicensingCountingEnabled)
            {
                MessageBox.Show(
                    "To get your report, enable lines of code counting, rebuild your project(s) and click this link again.",
                    "Counting not enabled", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                PerUsageLicensingCounter.CreateAndShow();
            }
        }

        /// <summary>
        /// Dispatched marshals the handler onto the dispatcher thread, which the ThreadAffine class
        /// requires before Update touches its state.
        /// </summary>
        [Dispatched]
        private void OnLicenseManagerChanged(object sender, EventArgs e)
        {
            this.Update();
        }

        public void SaveSettings()
        {
            // PerUsageLicensingCountingEnabled is not written here, because
            // TogglePerUsageLicensingCountingEnabled already saves it when the command runs.
            UserSettings.WarnAboutSubscriptionExpiration = this.WarnAboutSubscriptionExpiration;
            UserSettings.WarnAboutLicenseExpiration = this.WarnAboutLicenseExpiration;
            UserSettings.DisplayCopyrightNotices = this.DisplayCopyrightNotices;
        }
    }
}
