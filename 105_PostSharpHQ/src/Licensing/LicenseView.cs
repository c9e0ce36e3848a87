/*
 * Turns one configured license into display data for a license manager view. The constructor sets
 * the title, description and remove-link visibility once, from either a license-server URL or a
 * parsed license. The image path is worked out again on every read. Remove runs a modal wizard
 * holding a single unregister task and then asks the parent view to refresh.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using PostSharp.HQ.Licensing;
using PostSharp.HQ.Wizard;
using PostSharp.HQ.Wizard.Progress;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.HQ.Licensing
{
    [Aggregatable]
    [ThreadAffine]
    public class LicenseView
    {
        [Reference] private readonly LicenseConfiguration license;

        [Reference] private readonly LicenseManagerView parent;

        public string Title { get; private set; }

        public string Description { get; private set; }

        public Visibility RemoveLinkVisibility { get; private set; }

        /// <summary>
        /// ShowDialog blocks until the wizard closes, so parent.Update runs only after the dialog
        /// is gone, whatever it ended with, and the parent list can reflect the unregistration.
        /// </summary>
        public void Remove( Window window )
        {
            var process = new ProgressProcess( new IProgressTask[] { new UnregisterLicenseTask( this.license ) }, true, true );

            var wizard = new WizardWindow( new IWizardProcess[] { process } )
            {
                Title = "Unregister a license",
                Owner = window
            };

            wizard.ShowDialog();

            this.parent.Update();
        }

        public string ImagePath
        {
            get
            {
                // The server-URL case is settled before License is read. Of parsed licenses, only
                // evaluation ones get the test-tube image.
                if ( this.license.IsLicenseServerUrl )
                {
                    return @"..\Resources\key.png";
                }

                return this.license.License.LicenseType == LicenseType.Evaluation
                    ? @"..\Resources\test-tube.png"
                    : @"..\Resources\key.png";
            }
        }

        public LicenseView( LicenseConfiguration license, LicenseManagerView parent )
        {
            this.license = license;
            this.parent = parent;

            // A server subscription takes its description from the raw license string. The other
            // branch builds sentences from the parsed license's dates and source.
            if (license.IsLicenseServerUrl)
            {
                this.Title = "License Server Subscription";
                this.Description = String.Format("Licenses will be automatically acquired from the license server {0}.", license.LicenseString);
            }
            else
            {
                this.Title = license.License.GetProductName( false );
                string licenseTypeName = this.license.License.GetLicenseTypeName();

                // A null type name leaves the product name alone rather than adding empty
                // parentheses.
                if ( licenseTypeName != null )
                {
                    this.Title += " (" + licenseTypeName + ")";
                }

                StringBuilder description = new StringBuilder();

                // The nullable difference falls back to zero and is rounded to whole days. A
                // license ending in 2.6 days shows "3 day(s)", and one already past shows a
                // negative count.
                if ( this.license.License.ValidTo != null )
                {
                    description.AppendFormat( CultureInfo.InvariantCulture, "The license will expire in {0} day(s).",
                                              Math.Round( ( ( this.license.License.ValidTo - DateTime.Now ) ?? TimeSpan.Zero ).TotalDays ) );
                }

                if ( this.license.License.SubscriptionEndDate != null )
                {
                    // Each sentence is preceded by a space only when text already exists, so the
                    // description never starts with a space.
                    if ( description.Length > 0 )
                    {
                        description.Append( ' ' );
                    }

                    description.AppendFormat( CultureInfo.InvariantCulture,
                        "Your maintenance subscription ends on {0:D}. You can use any version of the product that has been built before this date.",
                        this.license.License.SubscriptionEndDate );
                }

                // Sources other than the two registry cases add no sentence.
                switch ( this.license.Source )
                {
                    case LicenseSource.CurrentUserRegistry:

                        if ( description.Length > 0 )
                        {
                            description.Append( ' ' );
                        }

                        description.Append( "The license is installed on the current computer for the current user only." );
                        break;

                    case LicenseSource.AllUsersRegistry:
                        if ( description.Length > 0 )
                        {
                            description.Append( ' ' );
                        }

                        description.Append( "The license is installed for the all users on the current computer." );
                        break;
                }

                this.Description = description.ToString();
            }
            // Both branches make the remove link visible.
            this.RemoveLinkVisibility = Visibility.Visible;
        }
    }
}
