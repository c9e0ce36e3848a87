/*
 * Backs a WPF control where the user accepts the license agreement and, when needed, audit terms,
 * and chooses usage reporting. The RegisterLicenseProcess that arrives as DataContext is cached in
 * Process. AuditVisibility and IsValid read Process to decide whether audit acceptance and an
 * e-mail address are required. The reporting panel appears only when no reporting choice is stored
 * yet, and Save writes the checkbox back to UserSettings only in that case.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;

namespace PostSharp.Settings.Licensing
{
    /// <summary>
    /// Interaction logic for AcceptLicenseAgreementControl.xaml
    /// </summary>
    [ThreadAffine]
    [NotifyPropertyChanged]
    public partial class AcceptLicenseAgreementControl : INotifyPropertyChanged
    {
        [Reference]
        private RegisterLicenseProcess Process { get; set; }

        /// <summary>
        /// Set on the first focus of the e-mail box, so the colour change and clearing run once per
        /// control instance.
        /// </summary>
        private bool emailGotFocus;

        public AcceptLicenseAgreementControl()
        {
            // Process follows DataContext through this handler instead of being read from
            // DataContext on each use.
            this.DataContextChanged += this.OnDataContextChanged;
            this.InitializeComponent();

            // Undefined means the user has not chosen yet, so the panel is offered with the box
            // unticked.
            if ( UserSettings.UsageReportingAction == ReportingAction.Undefined )
            {
                this.ceipPanel.Visibility = Visibility.Visible;
                this.ceipCheckBox.IsChecked = false;
            }
            else
            {
                this.ceipPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void OpenAgreementHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            LicenseAgreementUtility.OpenLicenseAgreement(Window.GetWindow(this));
        }

        private void OpenLicenseAuditHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            LicenseAgreementUtility.OpenLicenseAgreement(Window.GetWindow(this));
        }

        public bool IsLicenseAgreementAccepted { get; set; }
        public bool IsAuditAccepted { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged( string propertyName )
        {
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Collapsed both when no process is bound and when the process does not require an audit.
        /// </summary>
        public Visibility AuditVisibility => this.Process?.IsAuditRequired == true ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Example: if the agreement is accepted, no audit is required, and the form has a
        /// newsletter but no e-mail address, this returns false. A null Process or form skips the
        /// last two checks.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if ( !this.IsLicenseAgreementAccepted )
                {
                    return false;
                }

                if ( this.Process?.IsAuditRequired == true && !this.IsAuditAccepted )
                {
                    return false;
                }


                if ( this.Process?.RegistrationForm?.HasAnyNewsletter == true && this.Process?.RegistrationForm?.HasEmailAddress != true )
                {
                    return false;
                }

                return true;

            }
        }

        private void OnCeipHyperlinkClick(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Shell.Package.Links.CeipTerms, "options");
        }

        public void Save()
        {
            if (this.ceipPanel.Visibility == Visibility.Visible)
            {
                // An indeterminate (null) checkbox counts as unticked and is stored as Deny.
                UserSettings.UsageReportingAction = (this.ceipCheckBox.IsChecked ?? false) ? ReportingAction.Allow : ReportingAction.Deny;
            }
            
        }

        /// <summary>
        /// Clears and disables the box as well as hiding it, so a hidden box never carries a ticked
        /// state.
        /// </summary>
        public void DisableLicenseKeyApplyAllUsers()
        {
            this.licenseKeyApplyAllUsersCheckBox.IsEnabled = false;
            this.licenseKeyApplyAllUsersCheckBox.IsChecked = false;
            this.licenseKeyApplyAllUsersCheckBox.Visibility = Visibility.Collapsed;
        }

        private void EmailTextBox_OnGotFocus( object sender, RoutedEventArgs e )
        {
            // Reads DataContext with a direct cast, so this handler expects the bound context to
            // be a RegisterLicenseProcess.
            var process = (RegisterLicenseProcess)this.DataContext;

            if ( !this.emailGotFocus )
            {
                this.emailTextBox.Foreground = Brushes.Black;

                // Only a form without an address is emptied; an existing address is kept for
                // editing.
                if ( !process.RegistrationForm.HasEmailAddress )
                {
                    process.RegistrationForm.EmailAddress = "";
                }

                this.emailGotFocus = true;
            }
        }

        private void OnDataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
        {
            // A context of any other type sets Process to null, which hides the audit and skips
            // the process checks in IsValid.
            this.Process = e.NewValue as RegisterLicenseProcess;
        }

    }
}
