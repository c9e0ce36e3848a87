/*
 * A wizard page that takes a license server URL, tests it through the shared registration process,
 * and moves on only after a successful test. Pressing Next first checks the URL text box for
 * validation errors. If the URL differs from the last tested one, Next starts an asynchronous
 * test. The success callback then stores the license and goes to the next page, and the error
 * callback shows the message. Both callbacks re-enable the buttons that were disabled during the
 * test.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Threading.Tasks;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Licensing
{
    /// <summary>
    /// Interaction logic for LicenseServerPage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    [Log( AttributeExclude = true )]
    public partial class LicenseServerPage : WizardPage
    {
        #region Properties




        /// <summary>
        /// Marked as a reference rather than a child. It carries the entered URL, the last tested
        /// URL and the resulting license.
        /// </summary>
        [Reference]
        private readonly RegisterLicenseProcess process;




        #endregion




        #region Methods


        private bool GetLicenseHasErrors()
        {
            // Pushes the current text into the binding source so validation rules run on the
            // latest edit before errors are read.
            this.licenseServerUrlTextBox.GetBindingExpression( TextBox.TextProperty )?.UpdateSource();
            return Validation.GetHasError( this.licenseServerUrlTextBox );
        }


        [Log( AttributeExclude = true )]
        private void OnTestLicenseServerHyperlinkClicked( object sender, RoutedEventArgs routedEventArgs )
        {
            if ( !this.GetLicenseHasErrors() )
            {
                this.process.TestLicenseServer();
            }
        }


        [Log( AttributeExclude = true )]
        public override async Task OnNextAsync()
        {
            if (this.GetLicenseHasErrors())
            {
                return;
            }
            else if (this.process.LastTestedLicenseServer != this.process.LicenseServerUrl)
            {
                // The URL has not been tested in its current form, so Next starts a test instead
                // of navigating. The success callback performs the navigation.
                this.licenseServerWaitPanel.Visibility = Visibility.Visible;
                this.NextButtonEnabled = false;
                this.licenseServerErrorTextBlock.Visibility = Visibility.Collapsed;
                this.TestLicenseServerAsync();
            }
            else
            {
                // The URL was already tested, so there is no need to test it again.
                await this.Controller.GoToNextPageAsync();
            }
        }


        [Log( AttributeExclude = true )]
        private void TestLicenseServerAsync()
        {
            // Reads the validation state without forcing an update.
            if ( !Validation.GetHasError( this.licenseServerUrlTextBox ) )
            {
                this.NextButtonEnabled = false;
                this.CancelButtonEnabled = false;
                // Next and Cancel stay disabled until one of the two callbacks re-enables them.
                this.process.TestLicenseServerAsync( this.OnTestLicenseServerAsyncSuccess, this.OnTestLicenseServerAsyncError );

            }
        }


        [Log( AttributeExclude = true )]
        public override async Task OnActivatedAsync()
        {
            // Resets the wait panel and error text each time the page is shown, so they do not
            // carry over from an earlier visit.
            this.licenseServerWaitPanel.Visibility = Visibility.Hidden;
            this.licenseServerErrorTextBlock.Visibility = Visibility.Collapsed;

            await base.OnActivatedAsync();
        }


        /// <summary>
        /// Dispatched so that the UI updates run on the page's thread.
        /// </summary>
        [Dispatched]
        [Log( AttributeExclude = true )]
        private void OnTestLicenseServerAsyncError( string message )
        {
            this.licenseServerWaitPanel.Visibility = Visibility.Collapsed;
            this.licenseServerErrorTextBlock.Visibility = Visibility.Visible;
            this.licenseServerErrorTextBlock.Text = message;
            this.NextButtonEnabled = true;
            this.CancelButtonEnabled = true;
        }


        [Dispatched]
        private void OnTestLicenseServerAsyncSuccess( ILicense license )
        {
            this.NextButtonEnabled = true;
            this.CancelButtonEnabled = true;

            // Keeps the license on the process before moving on.
            this.process.License = license;
            this.Controller.GoToNextPageAsync();
        }






        #endregion
    }
}
