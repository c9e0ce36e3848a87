using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Threading;
using PostSharp.HQ.Wizard;
using PostSharp.HQ.Wizard.Progress;
using PostSharp.Sdk;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Sdk.User;

namespace PostSharp.HQ.Licensing
{
    // The registration process of the synchronous wizard of the 3.x line, which 105's licence process branches to and
    // its registration, licence-server and areas-of-interest pages call. No part has it under this namespace (094's
    // is on the settings' wizard and pages): written from its callers, in the form of 094's. The pages set the
    // licence (or the server address); the wait page then registers it, and a licence that is refused (no key
    // verifies in this build) ends on the error page.
    public sealed class RegisterLicenseProcess : IWizardProcess
    {
        private readonly LicenseProcessFlow flow;
        private readonly bool includeCompletedPage;
        private string lastTestedLicenseServer;

        public RegisterLicenseProcess( LicenseProcessFlow flow, bool includeCompletedPage = false )
        {
            this.flow = flow;
            this.includeCompletedPage = includeCompletedPage;

            if ( flow == LicenseProcessFlow.RegisterAnonymousLicense )
            {
                this.License = new CoreLicense( LicensedProduct.Community ) { LicenseType = LicenseType.Anonymous };
                this.LicenseKey = this.License.Serialize();
            }
        }

        public UserInfo RegistrationForm => UserInfo.GetInstance();

        public string LicenseServerUrl { get; set; }

        public string LicenseKey { get; set; }

        public License License { get; set; }

        public string LastTestedLicenseServer => this.lastTestedLicenseServer;

        public IWizardPart[] GetParts( IWizardController controller )
        {
            List<IWizardPart> parts = new List<IWizardPart>();

            switch ( this.flow )
            {
                case LicenseProcessFlow.RegisterLicense:
                    parts.Add( new LicenseServerPage( controller, this ) );
                    parts.Add( new LicenseWaitPage( controller, this ) );
                    break;

                case LicenseProcessFlow.StartEvaluationPeriod:
                    parts.Add( new EvaluationRegistrationPage2( controller, this ) );
                    parts.Add( new LicenseWaitPage( controller, this ) );
                    parts.Add( new AreasOfInterestPage( controller, this ) );
                    UserInfo.BeginGetUserInfo();
                    break;

                case LicenseProcessFlow.RegisterAnonymousLicense:
                    parts.Add( new LicenseWaitPage( controller, this ) );
                    break;

                case LicenseProcessFlow.RegisterExpressLicense:
                    parts.Add( new ExpressRegistrationPage2( controller, this ) );
                    parts.Add( new LicenseWaitPage( controller, this ) );
                    parts.Add( new AreasOfInterestPage( controller, this ) );
                    UserInfo.BeginGetUserInfo();
                    break;

                default:
                    throw new InvalidOperationException();
            }

            if ( this.includeCompletedPage )
            {
                parts.Add( new MessagePage( controller, "Done", "Your license is registered." ) );
            }

            return parts.ToArray();
        }

        /// <summary>
        /// Registers what the pages gave (the wait page calls it once shown): opens the evaluation period, or
        /// registers the licence key or server for the current user, then goes on, or to the error page.
        /// </summary>
        public void Register( IWizardController controller )
        {
            string errorMessage = this.SaveSettings();

            if ( errorMessage == null )
            {
                controller.GoToNextPage();
            }
            else
            {
                controller.Branch( new ErrorPage( controller, errorMessage ) );
            }
        }

        internal string SaveSettings()
        {
            if ( this.flow == LicenseProcessFlow.StartEvaluationPeriod )
            {
                if ( !LicenseRegistrationHelper.TryOpenEvaluationMode( false, out License _ ) )
                {
                    return "Could not open the evaluation mode.";
                }
            }
            else
            {
                string licenseKeyOrUrl = this.flow == LicenseProcessFlow.RegisterLicense ? this.LicenseServerUrl : this.LicenseKey;

                if ( !LicenseRegistrationHelper.RegisterLicense( licenseKeyOrUrl, false ) )
                {
                    return "The license could not be registered: it is not valid.";
                }
            }

            LicenseRegistrationHelper.ClosePostSharpProcesses();

            return null;
        }

        public void TestLicenseServer()
        {
            Process.Start( this.LicenseServerUrl );
        }

        // 094 runs the test on the dispatcher ([Dispatched]); the page's callbacks dispatch their own work.
        public void TestLicenseServerAsync( Action<CoreLicense> successCallback, Action<string> errorCallback )
        {
            Dispatcher.CurrentDispatcher.BeginInvoke( new Action( () =>
            {
                if ( LicenseServerClient.TestLicenseServer( this.LicenseServerUrl, out string errorMessage, out License license ) )
                {
                    this.lastTestedLicenseServer = this.LicenseServerUrl;
                    successCallback( license as CoreLicense );
                }
                else
                {
                    this.lastTestedLicenseServer = null;
                    errorCallback( (errorMessage ?? "").Trim().TrimEnd( '.' ) + "." );
                }
            } ) );
        }

        /// <summary>Queues the registration form (name, company, areas of interest) for upload, as 094's does.</summary>
        public void OnRegistrationFormCompleted()
        {
            try
            {
                Directory.CreateDirectory( UserSettings.UploadQueueDirectory );

                using ( StreamWriter writer = File.CreateText( Path.Combine( UserSettings.UploadQueueDirectory, string.Format( "Registration-{0}.txt", Guid.NewGuid() ) ) ) )
                {
                    UserInfo form = this.RegistrationForm;
                    writer.WriteLine( "FirstName={0}", form.Name.FirstName );
                    writer.WriteLine( "LastName={0}", form.Name.LastName );
                    writer.WriteLine( "Company={0}", form.Company );
                    writer.WriteLine( "Phone={0}", form.Phone );
                    writer.WriteLine( "Email={0}", form.Email );
                    writer.WriteLine( "AreasOfInterests={0}", form.AreasOfInterest );
                    writer.WriteLine( "ProblemDescription={0}", (form.OtherAreaOfInterest ?? "").Replace( "\n", @"\n" ) );
                    writer.WriteLine( "Version={0}", ApplicationInfo.Version );
                }

                new UploadManager().PerformMaintenance();
            }
            catch ( Exception e )
            {
                TraceUtility.TraceError( "Cannot queue the registration form: {0}", e.Message );
            }
        }
    }
}
