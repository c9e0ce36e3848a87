/*
 * Runs a license-registration wizard: it picks the pages for each flow, holds the state those
 * pages bind to, and performs the registration itself. GetParts builds the first page list from
 * the flow given to the constructor. The Branch* methods reset the license prototype and the
 * license-server flag, then replace the remaining pages. When the user agrees, OnLicenseAgreed
 * moves to the next page and saves in the background, which either advances again or branches to
 * an error page. A newsletter subscription is sent after the areas-of-interest page, or during the
 * save when that page was not in the list.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Windows;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Settings.Utilities;
using PostSharp.Settings.Wizard;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Sdk.User;
using PostSharp.Patterns.Threading;

#endregion

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    public sealed class RegisterLicenseProcess : IWizardProcess
    {
        /// <summary>
        /// The license parsed from LicenseKey, assigned through License, or filled by evaluation
        /// mode in SaveSettings; null when the key is empty or fails to parse.
        /// </summary>
        [Reference]
        private License license;

        /// <summary>
        /// Carries the license type chosen by a flow before a real license exists (Evaluation or
        /// Starter), or null after branching to key or server registration. SaveSettings picks its
        /// path from it, and AuditVisibility falls back to it.
        /// </summary>
        [Reference]
        private License licensePrototype;

        /// <summary>
        /// When true, SaveSettings registers licenseServerUrl instead of LicenseKey; only the
        /// Branch* methods change it.
        /// </summary>
        private bool useLicenseServer;

        private readonly LicenseProcessFlow initialFlow;

        /// <summary>
        /// When set, every page list built here ends with a completion page.
        /// </summary>
        private readonly bool includeCompletedPage;

        private string licenseServerUrl;
        private AreasOfInterestSet areasOfInterest = new AreasOfInterestSet();
        private bool isLicenseServerInfoComplete;
        /// <summary>
        /// The URL of the last server that passed TestLicenseServerAsync; cleared when a test
        /// fails.
        /// </summary>
        private string lastTestedLicenseServer;

        private bool allUsers;
        private bool mustCloseProcessesManually;

        private string licenseKey;

        /// <summary>
        /// Tells whether the current page list holds the areas-of-interest page; when it does not,
        /// SaveSettings sends the newsletter subscription itself.
        /// </summary>
        private bool hasAreasOfInterestsPage;

        private string licenseMeteringMessage;
        private bool licenseMeteringError;

        private string licenseRegistrationError;

        /// <summary>
        /// The evaluation flow also sets an evaluation prototype here, so AuditVisibility and
        /// SaveSettings treat it as evaluation before any branch happens.
        /// </summary>
        public RegisterLicenseProcess(LicenseProcessFlow flow, bool includeCompletedPage = false)
        {
            this.initialFlow = flow;
            this.includeCompletedPage = includeCompletedPage;

            if (flow == LicenseProcessFlow.StartEvaluationPeriod)
            {
                this.SetLicensePrototype(LicenseType.Evaluation);
            }
        }


        /// <summary>
        /// LicenseType.None clears the prototype; any other type gets a CoreLicense that carries
        /// only that type.
        /// </summary>
        private void SetLicensePrototype(LicenseType licenseType)
        {
            if (licenseType == LicenseType.None)
            {
                this.licensePrototype = null;
            }
            else
            {
                this.licensePrototype = new CoreLicense { LicenseType = licenseType };
            }
        }


        [IgnoreAutoChangeNotification]
        public DateTime EvaluationEndDate
        {
            get { return LicenseRegistrationHelper.PrereleaseEvaluationEndDate; }
        }


        [Reference]
        public AreasOfInterestSet AreasOfInterest
        {
            get { return this.areasOfInterest; }
        }


        public IWizardPart[] GetParts(IWizardController controller)
        {
            return this.GetParts(controller, this.initialFlow).ToArray();
        }

        /// <summary>
        /// Each flow yields its own pages, and the completion page is added last when requested.
        /// Building the evaluation and both express lists also starts UserInfo.BeginGetUserInfo.
        /// Any other flow value throws InvalidOperationException.
        /// </summary>
        private List<IWizardPart> GetParts(IWizardController controller, LicenseProcessFlow flow)
        {
            var parts = new List<IWizardPart>();

            switch (flow)
            {
                case LicenseProcessFlow.RegisterLicense:
                    parts.Add(new RegisterLicenseActionPage(controller, this));
                    break;

                case LicenseProcessFlow.StartEvaluationPeriod:
                    parts.Add(new EvaluationRegistrationPage(controller, this));
                    parts.Add(new LicenseWaitPage(controller));
                    this.AddAreasOfInterestPage(controller, parts);
                    UserInfo.BeginGetUserInfo();
                    break;

                case LicenseProcessFlow.RegisterAnonymousLicense:
                    parts.Add(new AnonymousLicensePage(controller, this));
                    parts.Add(new LicenseWaitPage(controller));
                    break;

                case LicenseProcessFlow.ExpressLicenseRegistrationForm:
                    parts.Add(new ConsentPage(controller, this));
                    parts.Add(new LicenseWaitPage(controller));
                    this.AddAreasOfInterestPage(controller, parts);
                    UserInfo.BeginGetUserInfo();
                    break;

                case LicenseProcessFlow.RegisterExpressLicense:
                    parts.Add(new ExpressWarningPage(controller, this));
                    UserInfo.BeginGetUserInfo();
                    break;

                default:
                    throw new InvalidOperationException();
            }

            if (this.includeCompletedPage)
            {
                parts.Add(new LicenseCompletedPage(controller, this));
            }

            return parts;
        }

        /// <summary>
        /// Adds the areas-of-interest page only when the set has nothing selected. Each call
        /// overwrites hasAreasOfInterestsPage, so the flag describes the most recently built list.
        /// </summary>
        private void AddAreasOfInterestPage(IWizardController controller, List<IWizardPart> parts)
        {
            if (!this.AreasOfInterest.AnySelected())
            {
                parts.Add(new AreasOfInterestPage(controller, this));
                this.hasAreasOfInterestsPage = true;
            }
            else
            {
                this.hasAreasOfInterestsPage = false;
            }
        }

        [IgnoreAutoChangeNotification]
        public UserInfo RegistrationForm
        {
            get
            {
                return UserInfo.GetInstance();
            }
        }

        public string LicenseServerUrl
        {
            get { return this.licenseServerUrl; }
            set
            {
                // Completeness is computed from the incoming value, so IsLicenseServerInfoComplete
                // follows every assignment, including null.
                this.IsLicenseServerInfoComplete = LicenseServerClient.IsLicenseServerUrl(value);
                this.licenseServerUrl = value;
            }
        }

        public bool IsLicenseServerInfoComplete
        {
            get { return this.isLicenseServerInfoComplete; }
            private set { this.isLicenseServerInfoComplete = value; }
        }

        public string LicenseKey
        {
            get { return this.licenseKey; }
            // Stores the raw text, then tries to parse it. Any exception during deserialization
            // leaves License null, so IsLicenseKeyValid turns false instead of the setter
            // throwing. The empty property name in the final call signals that every property may
            // have changed.
            set
            {
                this.licenseKey = value;

                if (!string.IsNullOrEmpty(value))
                {
                    try
                    {
                        this.license = License.Deserialize(value);
                    }
                    catch
                    {
                        this.license = null;
                    }
                }
                else
                {
                    this.license = null;
                }

                NotifyPropertyChangedServices.SignalPropertyChanged(this, "");
            }
        }

        /// <summary>
        /// Valid only means the key parsed into a license; nothing else is checked here.
        /// </summary>
        public bool IsLicenseKeyValid
        {
            get { return this.License != null; }
        }

        public License License
        {
            get { return this.license; }
            set { this.license = value; }
        }


        [IgnoreAutoChangeNotification]
        public LicenseManagerView LicenseManagerView
        {
            get
            {
                return LicenseManagerView.GetInstance();
            }
        }



        public bool AllUsers
        {
            get { return this.allUsers; }
            set { this.allUsers = value; }
        }


        [SafeForDependencyAnalysis]
        public Visibility AuditVisibility
        {
            get
            {
                // The real license wins over the prototype. The notice is visible only when one of
                // them exists and reports IsAudited.
                var license = this.License ?? this.licensePrototype;

                if (license == null)
                    return Visibility.Collapsed;

                if (!license.IsAudited())
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }

        public string LastTestedLicenseServer
        {
            get { return this.lastTestedLicenseServer; }
        }


        /// <summary>
        /// Runs off the UI thread. Success advances the wizard; failure branches through the
        /// dispatched BranchToError.
        /// </summary>
        [Background]
        private void SaveSettingsAsync(IWizardController controller)
        {
            string errorMessage;

            if (this.SaveSettings(out errorMessage))
            {
                controller.GoToNextPage();
            }
            else
            {
                this.BranchToError(controller, errorMessage);
            }
        }

        /// <summary>
        /// Marshalled back to the UI thread, because SaveSettingsAsync calls it from a background
        /// thread.
        /// </summary>
        [Dispatched]
        private void BranchToError(IWizardController controller, string errorMessage)
        {
            controller.Branch(new LicenseErrorPage(controller, errorMessage));
        }

        /// <summary>
        /// The wizard advances before the save starts, so in lists where a wait page follows, that
        /// page shows while SaveSettingsAsync runs.
        /// </summary>
        public void OnLicenseAgreed(IWizardController controller)
        {
            controller.GoToNextPage();
            this.SaveSettingsAsync(controller);
        }

        public void OnAreasOfInterestPageCompleted()
        {
            this.SubscribeToNewsletters();
        }


        /// <summary>
        /// Does nothing unless the form has a newsletter choice. The chosen lists are joined with
        /// '+', so critical plus other gives "critical+other". The email is URL-escaped, and null
        /// becomes empty. A reply other than empty or "ok" (ignoring case and surrounding
        /// whitespace) is traced, and exceptions are traced, never rethrown.
        /// </summary>
        [Background]
        private void SubscribeToNewsletters()
        {
            if (this.RegistrationForm.HasAnyNewsletter)
            {
                try
                {
                    var lists = new List<string>();

                    if (this.RegistrationForm.CriticalNews)
                        lists.Add("critical");

                    if (this.RegistrationForm.EarlyAccessNews)
                        lists.Add("eap");

                    if (this.RegistrationForm.OtherNews)
                        lists.Add("other");

                    var url = string.Format( "https://newsletter.example/Newsletter.ashx?email={0}&lists={1}&interests={2}",
                        Uri.EscapeDataString(RegistrationForm.EmailAddress ?? ""), string.Join("+", lists), string.Join("+", RegistrationForm.AreasOfInterest.GetSelectedItems()));


                    var webClient = new WebClient();
                    var result = webClient.DownloadString(url);
                    if (!string.IsNullOrEmpty( result ) && result.Trim().ToLowerInvariant() != "ok")
                    {
                        Trace.TraceError("Newsletter service returned: " + result );
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Switches to plain key registration: clears the prototype and the server flag, then
        /// replaces the remaining pages with key entry, consent and wait pages, plus the optional
        /// areas and completion pages.
        /// </summary>
        public void BranchToRegisterLicenseKey(IWizardController controller)
        {
            this.SetLicensePrototype(LicenseType.None);
            this.useLicenseServer = false;

            var parts = new List<IWizardPart>
            {
                new EnterLicenseKeyPage(controller, this),
                new ConsentPage(controller, this),
                new LicenseWaitPage(controller),
            };
            this.AddAreasOfInterestPage(controller, parts);

            if (this.includeCompletedPage)
            {
                parts.Add(new LicenseCompletedPage(controller, this));
            }

            controller.Branch(parts.ToArray());
        }

        /// <summary>
        /// Same as BranchToRegisterLicenseKey, but the first page asks for a server URL, and the
        /// save registers that URL.
        /// </summary>
        public void BranchToRegisterLicenseServer(IWizardController controller)
        {
            this.SetLicensePrototype(LicenseType.None);
            this.useLicenseServer = true;

            var parts = new List<IWizardPart>
            {
                new LicenseServerPage(controller, this),
                new ConsentPage(controller, this),
                new LicenseWaitPage(controller)
            };
            this.AddAreasOfInterestPage(controller, parts);

            if (this.includeCompletedPage)
            {
                parts.Add(new LicenseCompletedPage(controller, this));
            }

            controller.Branch(parts.ToArray());
        }

        /// <summary>
        /// Hands the entered URL straight to Process.Start.
        /// </summary>
        public void TestLicenseServer()
        {
            Process.Start(this.LicenseServerUrl);
        }

        /// <summary>
        /// Removes every whitespace character and double quote, so ` "AB C" ` becomes `ABC` and can
        /// be passed as one command-line argument.
        /// </summary>
        private static string CleanLicenseString(string s)
        {
            var sb = new StringBuilder(s.Length);

            foreach (var c in s)
            {
                if (!char.IsWhiteSpace(c) && c != '\"')  // Cleans whitespace and quotes.
                    sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns false with a message for each handled failure. Other exceptions, such as those
        /// from per-user registration, reach the background caller. With an evaluation prototype it
        /// opens evaluation mode; otherwise it registers a key or server URL for the current user
        /// or all users. Audited licenses are notified, and running processes are closed at the
        /// end.
        /// </summary>
        private bool SaveSettings(out string errorMessage)
        {
            if (!this.hasAreasOfInterestsPage)
            {
                SubscribeToNewsletters();
            }

            string message;
            SeverityType severity;

            // With a null prototype, ?. yields null, so key, server and express registration all
            // take the else branch.
            if (this.licensePrototype?.LicenseType == LicenseType.Evaluation)
            {
                if (!LicenseRegistrationHelper.TryOpenEvaluationMode(false, out this.license))
                {
                    errorMessage = "Could not open the evaluation mode.";
                    return false;
                }
            }
            else
            {
                if (this.licensePrototype?.LicenseType == LicenseType.Starter)
                {
                    // Assigning LicenseKey also deserializes the new key, so License is set for
                    // the checks that follow.
                    this.LicenseKey = new CoreLicense { LicenseType = LicenseType.Starter, LicenseGuid = Guid.NewGuid() }.Serialize();
                }

                // Registration is refused only when the notification fails with severity Error or
                // higher; lower severities let it continue.
                if (this.License.IsAudited() && !LicenseRegistrationHelper.NotifyLicenseRegistration(this.License, true, out message, out severity) && severity >= SeverityType.Error)
                {
                    errorMessage = "The license key was blocked: " + message;
                    return false;
                }

                var key = this.useLicenseServer ? this.licenseServerUrl : this.LicenseKey;

                if (this.AllUsers)
                {
                    // The license itself must allow the all-users registry as a source.
                    if (!this.License.GetAllowedLicenseSources().HasFlag(LicenseSource.AllUsersRegistry))
                    {
                        errorMessage = "The license is not allowed to be registered for all users.";
                        return false;
                    }

                    var isAdministrator = !PrivilegesHelpers.IsUserAnAdmin();

                    if (!isAdministrator)
                    {
                        // Tries the direct all-users registration first. A SecurityException or
                        // UnauthorizedAccessException switches to the command-line route below,
                        // and any other exception propagates.
                        try
                        {
                            LicenseRegistrationHelper.RegisterLicense(key, true);
                        }
                        catch (Exception exception)
                        {
                            if (exception is SecurityException || exception is UnauthorizedAccessException)
                            {
                                isAdministrator = true;
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }

                    if (isAdministrator)
                    {
                        try
                        {
                            // Starts the command-line program with "/register-all" and the cleaned
                            // key, then waits. A null process or a non-zero exit code, such as 5,
                            // becomes a failure message.
                            var process = UserSettings.StartCliProgram("/register-all " + CleanLicenseString(key), true, false, false);
                            if (process == null)
                            {
                                errorMessage = "Could not register the license for all users.";
                                return false;
                            }
                            process.WaitForExit();
                            if (process.ExitCode != 0)
                            {
                                errorMessage = string.Format("Could not register the license for all users: " +
                                                             "the elevated process exited with code {0}.", process.ExitCode);
                                return false;
                            }
                        }
                        catch (Exception exception)
                        {
                            // Failures on this route are traced and returned as a message rather
                            // than thrown.
                            TraceUtility.TraceError(exception.ToString());
                            errorMessage = "Could not register the license for all users: " + exception.Message;
                            return false;
                        }
                    }
                }
                else
                {
                    LicenseRegistrationHelper.RegisterLicense(key, false);
                }
            }

            // Audited licenses get a second notification, with false, once registration has
            // succeeded; its outcome is ignored.
            if (this.License.IsAudited())
            {
                LicenseRegistrationHelper.NotifyLicenseRegistration(this.License, false, out message, out severity);
            }

            // The helper's result for closing running processes is kept so pages can tell the user
            // to close them by hand.
            this.MustCloseProcessesManually = LicenseRegistrationHelper.ClosePostSharpProcesses();
            errorMessage = null;

            return true;
        }

        public bool MustCloseProcessesManually
        {
            get { return this.mustCloseProcessesManually; }
            set { this.mustCloseProcessesManually = value; }
        }


        /// <summary>
        /// Runs on a background thread, so both callbacks are invoked there. On success it records
        /// the tested URL and passes the license cast to CoreLicense. On failure the message ends
        /// with exactly one period: " Timeout.. " becomes "Timeout.", and the recorded URL is
        /// cleared.
        /// </summary>
        [Background]
        public void TestLicenseServerAsync(Action<CoreLicense> successCallback, Action<string> errorCallback)
        {
            var testLicenseReturnValue = LicenseServerClient.TestLicenseServer(
                this.LicenseServerUrl, out var errorMessage, out var license);

            if (testLicenseReturnValue)
            {
                this.lastTestedLicenseServer = this.LicenseServerUrl;
                successCallback.Invoke((CoreLicense)license);
            }
            else
            {
                errorMessage = errorMessage.Trim().TrimEnd('.') + ".";
                this.lastTestedLicenseServer = null;
                errorCallback.Invoke(errorMessage);
            }
        }

        public string LicenseMeteringMessage
        {
            get { return this.licenseMeteringMessage; }
            set { this.licenseMeteringMessage = value; }
        }

        public bool LicenseMeteringError
        {
            get { return this.licenseMeteringError; }
            set { this.licenseMeteringError = value; }
        }

        public string LicenseRegistrationError
        {
            get { return this.licenseRegistrationError; }
            set { this.licenseRegistrationError = value; }
        }

        /// <summary>
        /// A Starter prototype makes SaveSettings generate a fresh Starter key with a new GUID
        /// instead of reading one from the user.
        /// </summary>
        public void BranchToRegisterExpress(IWizardController controller)
        {
            this.SetLicensePrototype(LicenseType.Starter);
            this.useLicenseServer = false;
            controller.Branch(this.GetParts(controller, LicenseProcessFlow.RegisterExpressLicense).ToArray());
        }

        /// <summary>
        /// Rebuilds the evaluation flow; the evaluation prototype makes SaveSettings open
        /// evaluation mode instead of registering a key.
        /// </summary>
        public void BranchToEvaluation(IWizardController controller)
        {
            this.SetLicensePrototype(LicenseType.Evaluation);
            this.useLicenseServer = false;
            controller.Branch(this.GetParts(controller, LicenseProcessFlow.StartEvaluationPeriod).ToArray());
        }

        /// <summary>
        /// Uses a Starter prototype like BranchToRegisterExpress, but shows the consent, wait and
        /// areas pages instead of the express warning page.
        /// </summary>
        public void BranchToRegisterExpressRegistrationForm(IWizardController controller)
        {
            this.SetLicensePrototype(LicenseType.Starter);
            this.useLicenseServer = false;
            controller.Branch(this.GetParts(controller, LicenseProcessFlow.ExpressLicenseRegistrationForm).ToArray());
        }
    }
}
