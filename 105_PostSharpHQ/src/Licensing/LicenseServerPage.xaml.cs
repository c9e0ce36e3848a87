/*
 * Lets the user enter a license server URL, validates it through the text box binding, and tests
 * the server before the wizard may advance. OnNext tests again only when the URL differs from
 * LastTestedLicenseServer; otherwise it advances at once. While an asynchronous test runs, Next
 * and Cancel are disabled. The callbacks then return to the UI thread to either show the error
 * message or store the returned license and move to the next page.
 */
using System.Windows;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Licensing
{
    /// <summary>
    /// Interaction logic for LicenseServerPage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal partial class LicenseServerPage
    {
        [Reference] private readonly RegisterLicenseProcess process;

        private bool GetLicenseHasErrors()
        {
            // Pushing the current text into the source makes the binding's validation rules run
            // now, so the error check sees what is typed rather than the last committed value.
            var bindingExpression = this.licenseServerUrlTextBox.GetBindingExpression( System.Windows.Controls.TextBox.TextProperty );

            // With no binding there is nothing to push; the validation state is read as it stands.
            if ( bindingExpression != null )
                bindingExpression.UpdateSource();

            return System.Windows.Controls.Validation.GetHasError( this.licenseServerUrlTextBox );
        }

        private void TestLicenseServerHyperlink_OnClick( object sender, RoutedEventArgs routedEventArgs )
        {
            if ( !this.GetLicenseHasErrors() )
                this.process.TestLicenseServer();
        }

        public override void OnNext()
        {
            if ( this.GetLicenseHasErrors() )
                return;

            // An URL that was already tested skips a second round trip and goes straight to
            // base.OnNext.
            if ( this.process.LastTestedLicenseServer != this.process.LicenseServerUrl )
            {
                this.licenseServerWaitPanel.Visibility = Visibility.Visible;
                this.NextButtonEnabled = false;
                this.licenseServerErrorTextBlock.Visibility = Visibility.Collapsed;

                // base.OnNext is not called here; the success callback advances with GoToNextPage
                // instead.
                this.TestLicenseServerAsync();
            }
            else
                base.OnNext();
        }

        private void TestLicenseServerAsync()
        {
            // No UpdateSource here; this relies on the caller, OnNext, having just refreshed
            // validation.
            var hasErrors = System.Windows.Controls.Validation.GetHasError( this.licenseServerUrlTextBox );
            if ( !hasErrors )
            {
                this.NextButtonEnabled = false;
                this.CancelButtonEnabled = false;
                this.process.TestLicenseServerAsync(
                    this.OnTestLicenseServerAsyncSuccess,
                    this.OnTestLicenseServerAsyncError );
            }
        }

        public override void OnActivated()
        {
            base.OnActivated();
            // Hidden keeps the wait panel's layout space, so the page does not shift when it
            // appears.
            this.licenseServerWaitPanel.Visibility = Visibility.Hidden;
            this.licenseServerErrorTextBlock.Visibility = Visibility.Collapsed;
        }

        private void OnTestLicenseServerAsyncError( string message )
        {
            // The test callbacks may run off the UI thread, so control updates are marshalled
            // through the Dispatcher.
            this.Dispatcher.Invoke(
                () =>
                    {
                        this.licenseServerWaitPanel.Visibility = Visibility.Collapsed;
                        this.licenseServerErrorTextBlock.Visibility = Visibility.Visible;
                        this.licenseServerErrorTextBlock.Text = message;
                        this.NextButtonEnabled = true;
                        this.CancelButtonEnabled = true;
                    } );
        }

        private void OnTestLicenseServerAsyncSuccess( Sdk.Extensibility.Licensing.CoreLicense license )
        {
            this.Dispatcher.Invoke(
                () =>
                    {
                        this.NextButtonEnabled = true;
                        this.CancelButtonEnabled = true;
                        // The license is stored before navigating so the next page can read it
                        // from the process.
                        this.process.License = license;
                        this.Controller.GoToNextPage();
                    } );
        }
    }
}
