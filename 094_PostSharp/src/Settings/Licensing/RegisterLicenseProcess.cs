/*
 * Runs a step-by-step wizard that installs a license, opens evaluation mode, or collects a
 * registration form. GetParts builds the page sequence for the starting flow, and the Branch*
 * methods replace the remaining pages when the user picks a route. The pages share this object's
 * state: key, URL, license, AllUsers and the useLicenseServer flag. OnLicenseAgreed advances the
 * wizard and then calls SaveSettings, which reads that state. SaveSettings then either opens
 * evaluation mode or registers the key or server URL, for the current user or for all users.
 * Registering for all users falls back to an elevated command-line process when needed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Text;
using System.Timers;
using System.Windows;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Licensing;
using PostSharp.Sdk;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Sdk.User;
using Timer = System.Timers.Timer;
using PostSharp.Patterns.Model;
using System.Runtime.InteropServices;
#pragma warning disable VSTHRD010

namespace PostSharp.Settings.Licensing
{
    /// <summary>
    /// Provides a interactive, step-by-step process to install a license.
    /// </summary>
    [NotifyPropertyChanged]
    public sealed class RegisterLicenseProcess : IWizardProcess
    {
        /// <summary>
        /// The flow passed to the constructor; it decides which page set GetParts returns and
        /// whether SaveSettings opens evaluation mode instead of registering a key.
        /// </summary>
        private readonly LicenseProcessFlow initialFlow;
        private readonly bool includeCompletedPage;
        /// <summary>
        /// Set only by SaveSettings, for a LicenseId 0 Starter license of
        /// LicensedProduct.PostSharp30. UploadRegistrationForm writes it out, so it is empty in the
        /// upload unless SaveSettings ran first.
        /// </summary>
        string registrationFormLicenseKey;
       
        string licenseServerUrl;

        [Reference] License license;
        bool isLicenseServerInfoComplete;
        string licenseKey;
        /// <summary>
        /// Chooses between licenseServerUrl and LicenseKey in SaveSettings. The Branch* methods set
        /// it before their pages run.
        /// </summary>
        bool useLicenseServer;
        bool allUsers;
        bool mustClosePomsManually;
        /// <summary>
        /// Holds the URL of the last successful TestLicenseServerAsync call and is cleared on
        /// failure, so pages can tell whether the current URL was verified.
        /// </summary>
        string lastTestedLicenseServer;
        string licenseMeteringMessage;
        bool licenseMeteringError;
        string licenseRegistrationError;

        public RegisterLicenseProcess(LicenseProcessFlow flow, bool includeCompletedPage = false)
        {
            this.initialFlow = flow;
            this.includeCompletedPage = includeCompletedPage;

            // The anonymous flow has no key-entry page, so the license and its serialized key are
            // filled in here for SaveSettings to register.
            if (flow == LicenseProcessFlow.RegisterAnonymousLicense)
            {
                this.License = new CoreLicense { LicenseType = LicenseType.Anonymous };
                this.LicenseKey = this.License.Serialize();
            }
        }

        [DllImport("shell32.dll")]
        [SuppressUnmanagedCodeSecurity]
        private static extern bool IsUserAnAdmin();

        [IgnoreAutoChangeNotification]
        public DateTime EvaluationEndDate
        {
            get
            {
                // A fixed value taken from the helper, not computed per user; it does not change
                // while the wizard runs.
                return LicenseRegistrationHelper.PrereleaseEvaluationEndDate;
            }
        }

        public IWizardPart[] GetParts(IWizardController controller)
        {
            return GetParts(controller, this.initialFlow)
                                .ToArray();
        }

        private List<IWizardPart> GetParts(IWizardController controller, LicenseProcessFlow flow)
        {
            var parts = new List<IWizardPart>();

                // Each flow starts with its own entry page. Most add a LicenseWaitPage right after
                // it, which OnLicenseAgreed moves onto while saving.
                switch (flow)
                {
                    case LicenseProcessFlow.RegisterLicense:
                        parts.Add(new RegisterLicenseActionPage(controller, this));
                        break;
                    case LicenseProcessFlow.StartEvaluationPeriod:
                        parts.Add(new EvaluationRegistrationPage(controller, this));
                        parts.Add(new LicenseWaitPage(controller));
                        parts.Add(new AreasOfInterestPage(controller, this));
                        // Flows that show the registration form start loading the shared UserInfo
                        // here, so it is ready when the form page appears.
                        UserInfo.BeginGetUserInfo();
                        break;
                    case LicenseProcessFlow.RegisterAnonymousLicense:
                        parts.Add(new AnonymousLicensePage(controller, this));
                        parts.Add(new LicenseWaitPage(controller));
                        break;
                    case LicenseProcessFlow.ExpressLicenseRegistrationForm:
                        parts.Add(new ExpressRegistrationPage(controller, this));
                        parts.Add(new LicenseWaitPage(controller));
                        parts.Add(new AreasOfInterestPage(controller, this));
                        UserInfo.BeginGetUserInfo();
                        break;
                    case LicenseProcessFlow.RegisterExpressLicense:
                        parts.Add(new ExpressWarningPage(controller, this));
                        UserInfo.BeginGetUserInfo();
                        break;
                    default:
                        // Any flow value not listed has no page set and fails immediately.
                        throw new InvalidOperationException();
                }

                // The completion page always comes last, after the flow's own pages.
                if (this.includeCompletedPage)
                {
                    parts.Add(new LicenseCompletedPage(controller, this));
                }
            return parts;
        }

        [IgnoreAutoChangeNotification]
        public UserInfo RegistrationForm
        {
            // Returns the shared UserInfo instance, not per-process state; this object's own
            // fields do not drive its changes.
            [Source]
            get { return UserInfo.GetInstance(); }
        }


        public string LicenseServerUrl
        {
            [Source]
            get { return this.licenseServerUrl; }
            [Source]
            set
            {
                // Completeness is worked out from the incoming value before it is stored, so pages
                // bound to IsLicenseServerInfoComplete track what the user types.
                this.IsLicenseServerInfoComplete = LicenseServerClient.IsLicenseServerUrl( value );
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
            [Source]
            get { return this.licenseKey; }
            [Source]
            set { this.licenseKey = value; }
        }

        public License License
        {
            [Source]
            get { return this.license; }
            [Source]
            set { this.license = value; }
        }


        [IgnoreAutoChangeNotification]
        public LicenseManagerView LicenseManagerView
        {
            [Source]
            get { return LicenseManagerView.GetInstance(); }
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
                // The audit section is hidden only when a license exists and is not audited; with
                // no license yet it stays visible.
                if (this.License != null && !this.License.IsAudited())
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }


        public string LastTestedLicenseServer
        {
            [Source]
            get { return this.lastTestedLicenseServer; }
        }

        public string LicenseMeteringMessage
        {
            [Source]
            get { return this.licenseMeteringMessage; }
            [Source]
            set { this.licenseMeteringMessage = value; }
        }

        public bool LicenseMeteringError
        {
            get { return this.licenseMeteringError; }
            set { this.licenseMeteringError = value; }
        }

        public string LicenseRegistrationError
        {
            [Source]
            get { return this.licenseRegistrationError; }
            [Source]
            set { this.licenseRegistrationError = value; }
        }

        [Dispatched]
        private void SaveSettingsAsync(IWizardController controller)
        {
            // Either moves past the wait page on success or replaces the remaining pages with an
            // error page. Exceptions other than those SaveSettings handles itself escape from
            // here.
            if (SaveSettings(out string errorMessage))
            {
                controller.GoToNextPage();
            }
            else
            {
                this.BranchToError(controller, errorMessage);
            }
        }

        [Dispatched]
        private void BranchToError(IWizardController controller, string errorMessage)
        {
            controller.Branch(new LicenseErrorPage(controller, errorMessage));
        }

        public void OnLicenseAgreed(IWizardController controller)
        {
            // Moves off the agreement page first (in most branches onto a LicenseWaitPage). The
            // later GoToNextPage or error branch in SaveSettingsAsync then continues from there.
            controller.GoToNextPage();
            this.SaveSettingsAsync(controller);
        }


        [Dispatched]
        public void OnRegistrationFormCompleted()
        {
            this.UploadRegistrationForm();
        }



        private void UploadRegistrationForm()
        {
            try
            {
                // The upload queue directory may not exist yet on first use.
                if (!Directory.Exists(UserSettings.UploadQueueDirectory))
                {
                    Directory.CreateDirectory(UserSettings.UploadQueueDirectory);
                }

                // A fresh GUID in each file name keeps several submissions in the queue from
                // overwriting each other.
                using (StreamWriter writer = File.CreateText(Path.Combine(UserSettings.UploadQueueDirectory, string.Format("Registration-{0}.txt", Guid.NewGuid()))))
                {
                    StringBuilder details = new StringBuilder();
                    if (!string.IsNullOrWhiteSpace(this.RegistrationForm.OtherAreaOfInterest))
                    {
                        if (details.Length > 0)
                            details.AppendLine();
                        details.AppendLine("Other areas of interest:");
                        details.AppendLine(this.RegistrationForm.OtherAreaOfInterest);
                    }

                    // One key=value line per field; values are written as they are, except
                    // ProblemDescription.
                    writer.WriteLine("FirstName={0}", this.RegistrationForm.Name.FirstName);
                    writer.WriteLine("LastName={0}", this.RegistrationForm.Name.LastName);
                    writer.WriteLine( "Company={0}", this.RegistrationForm.Company );
                    writer.WriteLine( "Phone={0}", this.RegistrationForm.Phone );
                    writer.WriteLine("Email={0}", this.RegistrationForm.Email);
                    writer.WriteLine( "OpenToTalk={0}", this.RegistrationForm.OpenToTalk );
                    writer.WriteLine("AreasOfInterests={0}", this.RegistrationForm.AreasOfInterest.ToString());
                    // Newlines are escaped so the multi-line details stay on a single
                    // ProblemDescription line.
                    writer.WriteLine("ProblemDescription={0}", EscapeRegistrationFormText(details.ToString()));
                    writer.WriteLine("LicenseKey={0}", this.registrationFormLicenseKey);
                    writer.WriteLine("Version={0}", ApplicationInfo.Version);
                    writer.WriteLine("ClientId={0}", UserSettings.ClientId);
                }

                // Queues the file first and then lets UploadManager process the queue.
                new UploadManager().PerformMaintenance();
            }
            catch
            {
            }
        }

        private static string EscapeRegistrationFormText(string t)
        {
            // A null or empty text becomes an empty value rather than throwing.
            if (string.IsNullOrEmpty(t))
                return string.Empty;
            // Each line feed becomes the two characters backslash and n.
            return t.Replace("\n", @"\n");
        }

        public void BranchToRegisterLicenseKey(IWizardController controller)
        {
            // The key path registers LicenseKey, not the server URL, when SaveSettings runs.
            this.useLicenseServer = false;
            var parts = new List<IWizardPart>
            {
                new EnterLicenseKeyPage(controller, this),
                new LicenseWaitPage(controller)
            };

            if (this.includeCompletedPage)
            {
                parts.Add(new LicenseCompletedPage(controller, this));
            }
            controller.Branch(parts.ToArray());
        }

        public void BranchToRegisterLicenseServer(IWizardController controller)
        {
            // The server path makes SaveSettings register licenseServerUrl instead of the key.
            this.useLicenseServer = true;
            var parts = new List<IWizardPart>
            {
                new LicenseServerPage(controller, this),
                new LicenseWaitPage(controller)
            };

            if (this.includeCompletedPage)
            {
                parts.Add(new LicenseCompletedPage(controller, this));
            }
            controller.Branch(parts.ToArray());
        }

        public void TestLicenseServer()
        {
            // Hands the URL to the shell, which opens it with the system's default handler.
            Process.Start(this.LicenseServerUrl);
        }


        private static string CleanLicenseString(string s)
        {
            // Strips every whitespace character and double quote. For example, "\"AB CD\"" becomes
            // "ABCD", so the key passes as one command-line token. A null input throws.
            StringBuilder builder = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (!char.IsWhiteSpace(c) && c != '\"')
                    builder.Append(c);
            }

            return builder.ToString();
        }

        private bool SaveSettings(out string errorMessage)
        {
            // The evaluation flow uses only the form's first and last name; key, server URL and
            // AllUsers are ignored.
            if (initialFlow == LicenseProcessFlow.StartEvaluationPeriod)
            {
                if (!LicenseRegistrationHelper.TryOpenEvaluationMode(this.RegistrationForm.Name.FirstName, this.RegistrationForm.Name.LastName, false))
                {
                    errorMessage = "Could not open the evaluation mode.";
                    return false;
                }
            }
            else
            {
                if (this.license.LicenseId == 0 && this.license.Product == LicensedProduct.PostSharp30 && ((CoreLicense)this.License).LicenseType == LicenseType.Starter)
                {
                    this.registrationFormLicenseKey = this.LicenseKey;
                }

                if (this.license.IsAudited())
                {
                    // The key is refused only when the pre-registration notice fails with Fatal
                    // severity or higher; failures of lower severity still let registration
                    // proceed.
                    if (!LicenseRegistrationHelper.NotifyLicenseRegistration(this.License, true, out string blockedReason, out SeverityType severity) && severity >= SeverityType.Fatal)
                    {
                        errorMessage = 
                            "The license key was blocked: " + blockedReason;
                        return false;
                    }

                }


                // useLicenseServer, set by the branch methods, decides whether the URL or the key
                // is registered.
                var licenseKeyOrUrl = this.useLicenseServer ? this.licenseServerUrl : this.LicenseKey;
                if (this.AllUsers)
                {
                    // Checks the license's own allowed sources before any attempt to write for all
                    // users.
                    if (!License.GetAllowedLicenseSources().HasFlag(LicenseSource.AllUsersRegistry))
                    {
                        errorMessage = "The license is not allowed to be registered for all users.";
                        return false;
                    }

                    // We check for the admin group, not the permissions to write in HKLM,
                    // because the current process might have the admin rights in the token that are revoked by Windows.
                    bool mustRunElevated = !IsUserAnAdmin();

                    if (!mustRunElevated)
                    {
                        try
                        {
                            // Tries the all-users registration in-process first, since the user is
                            // in the admin group.
                            LicenseRegistrationHelper.RegisterLicense(licenseKeyOrUrl, true);
                        }
                        catch (Exception e)
                        {
                            // Only access-denied errors lead to elevation; any other exception is
                            // rethrown and leaves SaveSettings.
                            if (e is SecurityException || e is UnauthorizedAccessException)
                            {
                                mustRunElevated = true;
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }

                    if (mustRunElevated)
                    {
                        try
                        {
                            // The cleaned key or URL is passed after the /register-all switch to a
                            // separately started CLI program.
                            var process = UserSettings.StartCliProgram("/register-all " + CleanLicenseString(licenseKeyOrUrl),
                                true, false,
                                false);
                            // A null process means the program could not be started, which is
                            // reported as a failure.
                            if (process == null)
                            {
                                errorMessage = "Could not register the license for all users.";
                                return false;
                            }

                            // Blocks until the elevated process ends so its exit code can be
                            // checked; a non-zero code counts as failure.
                            process.WaitForExit();

                            if (process.ExitCode != 0)
                            {
                                errorMessage =
                                    string.Format(
                                        "Could not register the license for all users: the elevated process exited with code {0}.",
                                        process.ExitCode);
                                return false;
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceUtility.TraceError(ex.ToString());
                            errorMessage =
                                string.Format("Could not register the license for all users: {0}", ex.Message);
                            return false;
                        }
                    }
                }
                else
                {
                    // Current-user registration has no fallback; its exceptions propagate to the
                    // caller.
                    LicenseRegistrationHelper.RegisterLicense(licenseKeyOrUrl, false);
                }


                if (this.license.IsAudited())
                {
                    // The second notice reports the completed registration; its result and outputs
                    // are ignored.
                    LicenseRegistrationHelper.NotifyLicenseRegistration(this.License, false, out _, out _);
                }

            }

            // Runs after both evaluation and key registration; its result tells the completion
            // page whether the user must close processes by hand.
            this.MustCloseProcessesManually = LicenseRegistrationHelper.ClosePostSharpProcesses();

            errorMessage = null;
            return true;
        }

        public bool MustCloseProcessesManually
        {
            get { return this.mustClosePomsManually; }
            set { this.mustClosePomsManually = value; }
        }

        [Dispatched]
        public void TestLicenseServerAsync(Action<CoreLicense> successCallback, Action<string> errorCallback)
        {

            // Runs the server test through the dispatcher and reports the result only through the
            // callbacks, not a return value.
            if (LicenseServerClient.TestLicenseServer(this.LicenseServerUrl, out string errorMessage, out License license))
            {
                this.lastTestedLicenseServer = this.LicenseServerUrl;
                // The returned license is cast to CoreLicense before it is passed on.
                successCallback((CoreLicense)license);
            }
            else
            {
                // Normalizes the message to end in exactly one period. For example, " Timeout.. "
                // becomes "Timeout.." after Trim, "Timeout" after TrimEnd, and then "Timeout.".
                errorMessage = errorMessage.Trim().TrimEnd('.') + ".";
                this.lastTestedLicenseServer = null;
                errorCallback(errorMessage);
            }
        }

        public void BranchToRegisterExpress(IWizardController controller)
        {
            this.useLicenseServer = false;
            // Reuses the RegisterExpressLicense page set from GetParts, including the completion
            // page when enabled.
            controller.Branch(GetParts(controller, LicenseProcessFlow.RegisterExpressLicense).ToArray());
        }

        public void BranchToEvaluation(IWizardController controller)
        {
            this.useLicenseServer = false;
            // The branch changes only the pages shown. SaveSettings still checks initialFlow, so
            // evaluation mode opens only if the process was created with StartEvaluationPeriod.
            controller.Branch(GetParts(controller, LicenseProcessFlow.StartEvaluationPeriod).ToArray());
        }

        public void BranchToRegisterExpressRegistrationForm(IWizardController controller)
        {
            this.useLicenseServer = false;
            // Switches to the express registration form pages, which also start loading UserInfo.
            controller.Branch(GetParts(controller, LicenseProcessFlow.ExpressLicenseRegistrationForm).ToArray());
        }
    }
}
