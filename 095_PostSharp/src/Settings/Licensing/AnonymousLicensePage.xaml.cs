/*
 * Wizard page for anonymous licensing: its hyperlink opens the license agreement for the hosting
 * window, and pressing Next reports agreement to the registration process.
 */
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Licensing
{
    /// <summary>
    /// Interaction logic for AnonymousLicensePage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class AnonymousLicensePage : WizardPage
    {
        [Reference]
        private readonly RegisterLicenseProcess process;

        private void OpenAgreementHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            // Window.GetWindow supplies the window that hosts this page.
            LicenseAgreementUtility.OpenLicenseAgreement(Window.GetWindow(this));
        }

        public override void OnNext()
        {
            // Pressing Next counts as agreeing to the license.
            this.process.OnLicenseAgreed(this.Controller);
        }
    }
}
