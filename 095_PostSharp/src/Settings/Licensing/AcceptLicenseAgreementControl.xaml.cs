/*
 * Hosts the license-agreement step of a registration form whose DataContext is a
 * RegisterLicenseProcess. The constructor shows a usage-reporting opt-in only while the user
 * setting is still Ask, and Save writes the choice back only in that case. Input-change events
 * route through OnIsValidConditionChanged to Refresh, which recomputes IsValid from the controls
 * and from the process's license and registration form.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;
using PostSharp.Settings.Licensing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class AcceptLicenseAgreementControl : UserControl
    {
        // Tracks whether the E-mail TextBox has been focused
        // to avoid modifying the placeholder upon subsequent got focus events
        private bool emailGotFocus;

        private bool isValid;

        public AcceptLicenseAgreementControl()
        {
            InitializeComponent();

            // The panel starts unchecked, so a user who never touches it is recorded as Refuse by
            // Save.
            if ( UserSettings.UsageReportingAction == ReportingAction.Ask )
            {
                this.ceipPanel.Visibility = Visibility.Visible;
                this.ceipCheckBox.IsChecked = false;
            }
            else
            {
                this.ceipPanel.Visibility = Visibility.Collapsed;
            }
        }

        public bool IsValid
        {
            get { return this.isValid; }
            set { this.isValid = value; }
        }

        public void Save()
        {
            // Panel visibility records that the setting was Ask when this control was built, so an
            // existing Agree or Refuse is never overwritten.
            if ( this.ceipPanel.Visibility == Visibility.Visible )
            {
                UserSettings.UsageReportingAction = this.ceipCheckBox.IsChecked == true ? ReportingAction.Agree : ReportingAction.Refuse;
            }
        }

        public void Refresh()
        {
            // DataContext must be a RegisterLicenseProcess, or the cast throws.
            RegisterLicenseProcess process = (RegisterLicenseProcess) this.DataContext;

            // All three must hold: the agreement is accepted, the audit is accepted when the
            // license is audited, and an e-mail is present if any newsletter is chosen. For
            // example, with the agreement checked, an audited license and the audit box unchecked,
            // the result is false. A null License counts as not audited.
            this.IsValid = this.licenseAgreementCheckBox.IsChecked == true
                           && ( process.License?.IsAudited() != true
                                || this.licenseAuditingCheckBox.IsChecked == true )
                           && ( !process.RegistrationForm.HasAnyNewsletter
                                || process.RegistrationForm.HasEmailAddress );
        }

        private void OnIsValidConditionChanged( object sender, RoutedEventArgs e )
        {
            this.Refresh();
        }

        private void OpenAgreementHyperlink_OnClick( object sender, RoutedEventArgs e )
        {
            LicenseAgreementUtility.OpenLicenseAgreement( Window.GetWindow( this ) );
        }

        private void OpenLicenseAuditHyperlink_OnClick( object sender, RoutedEventArgs e )
        {
            LicenseAgreementUtility.OpenLicenseAgreement( Window.GetWindow( this ) );
        }

        private void OnCeipHyperlinkClick( object sender, RoutedEventArgs e )
        {
            WebBrowser.OpenUrl( Links.CeipTerms, "options", null );
        }

        public void DisableLicenseKeyApplyAllUsers()
        {
            this.licenseKeyApplyAllUsersCheckBox.IsEnabled = false;
            // Clearing IsChecked as well as hiding the box means it reads false afterwards, not
            // the user's last choice.
            this.licenseKeyApplyAllUsersCheckBox.IsChecked = false;
            this.licenseKeyApplyAllUsersCheckBox.Visibility = Visibility.Collapsed;
        }

        private void EmailTextBox_OnGotFocus( object sender, RoutedEventArgs e )
        {
            RegisterLicenseProcess process = (RegisterLicenseProcess) this.DataContext;
            // Runs only on the first focus, so later focus events leave the text and colour as the
            // user left them.
            if ( !this.emailGotFocus )
            {
                this.emailTextBox.Foreground = Brushes.Black;
                if ( !process.RegistrationForm.HasEmailAddress )
                {
                    process.RegistrationForm.EmailAddress = "";
                }
                this.emailGotFocus = true;
            }
        }
    }
}
