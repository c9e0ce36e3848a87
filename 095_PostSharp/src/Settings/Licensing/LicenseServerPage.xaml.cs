/*
 * Validates the license server URL typed on a wizard page and tests that server before the wizard
 * moves on. OnNext skips a new test when the URL equals the last tested one. Otherwise it shows a
 * wait panel, disables Next and Cancel, and starts an asynchronous test. That test's success or
 * error callback runs on the UI dispatcher, re-enables the buttons, and then either stores the
 * license and advances or shows the message.
 */
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Patterns.Diagnostics;

namespace PostSharp.Settings.Licensing
{
    /// <summary>
    /// Interaction logic for LicenseServerPage.xaml
    /// </summary>
    [Log( AttributeExclude = true )]
    [NotifyPropertyChanged]
    [ThreadAffine]
    partial class LicenseServerPage : WizardPage
    {
        [Reference] private readonly RegisterLicenseProcess process;

        private bool GetLicenseHasErrors()
        {
            // Pushes the text into its bound source first, so the validation rules run on the
            // current text rather than on a value committed earlier.
            this.licenseServerUrlTextBox.GetBindingExpression( TextBox.TextProperty )?.UpdateSource();
            return Validation.GetHasError( this.licenseServerUrlTextBox );
        }

        private void TestLicenseServerHyperlink_OnClick( object sender, RoutedEventArgs routedEventArgs )
        {
            // The hyperlink test runs only for a URL that passes validation.
            if ( !this.GetLicenseHasErrors() )
            {
                this.process.TestLicenseServer();
            }
        }

        public override void OnNext()
        {
            if ( this.GetLicenseHasErrors() )
            {
                return;
            }

            // An unchanged URL that was already tested, for example through the hyperlink,
            // advances at once without being tested again.
            if ( this.process.LastTestedLicenseServer != this.process.LicenseServerUrl )
            {
                this.licenseServerWaitPanel.Visibility = Visibility.Visible;
                this.NextButtonEnabled = false;
                this.licenseServerErrorTextBlock.Visibility = Visibility.Collapsed;
                this.TestLicenseServerAsync();
            }
            else
            {
                this.Controller.GoToNextPage();
            }
        }

        private void TestLicenseServerAsync()
        {
            // This checks the error state without refreshing the binding, because OnNext has
            // already updated the source.
            if ( Validation.GetHasError( this.licenseServerUrlTextBox ) )
                return;

            this.NextButtonEnabled = false;
            this.CancelButtonEnabled = false;

            // Both callbacks go through the page's Dispatcher before they touch controls.
            this.process.TestLicenseServerAsync( this.OnTestLicenseServerAsyncSuccess, this.OnTestLicenseServerAsyncError );
        }

        public override void OnActivated()
        {
            base.OnActivated();
            // Clears leftover wait and error indicators each time the page is shown again.
            this.licenseServerWaitPanel.Visibility = Visibility.Hidden;
            this.licenseServerErrorTextBlock.Visibility = Visibility.Collapsed;
        }

        private void OnTestLicenseServerAsyncError( string message )
        {
  
           this.Dispatcher.Invoke( () =>
            {
                this.licenseServerWaitPanel.Visibility = Visibility.Collapsed;
                this.licenseServerErrorTextBlock.Visibility = Visibility.Visible;
                this.licenseServerErrorTextBlock.Text = message;
                // Re-enabling Next and Cancel lets the user fix the URL and retry, or leave the
                // wizard.
                this.NextButtonEnabled = true;
                this.CancelButtonEnabled = true;
            } );
        }

        private void OnTestLicenseServerAsyncSuccess( CoreLicense license )
        {
            this.Dispatcher.Invoke( () =>
                                    {
                                        this.NextButtonEnabled = true;
                                        this.CancelButtonEnabled = true;
                                        // The license is stored before GoToNextPage, so the
                                        // process already holds it when the next page appears.
                                        this.process.License = license;
                                        this.Controller.GoToNextPage();
                                    } );
        }
    }
}
