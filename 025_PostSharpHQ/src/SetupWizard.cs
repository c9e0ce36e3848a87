/*
 * Runs a multi-page setup wizard that registers a license (a license server URL, a pasted key, a
 * generated starter or anonymous key, or an evaluation) and installs or upgrades the Visual Studio
 * extension. The constructor picks the first page from the requested flow, and
 * Wizard_OnSelectedPageChanging routes every Next press, cancelling, redirecting or starting
 * background work. Slow steps (server test, metering, saving, msiexec) run off the UI thread and
 * come back through Dispatcher.Invoke to move to the next page. The afterLicenseAgreementAction
 * field carries what to do once the agreement page is accepted, so every path into that page must
 * set it first. The nested classes hold the bound form data and parse a full name read from the
 * registry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ActiproSoftware.Windows.Controls.Wizard;
using Microsoft.Win32;
using PostSharp.Extensibility;
using PostSharp.HQ.Ceip;
using PostSharp.Sdk;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.User;
using License = PostSharp.Sdk.Extensibility.Licensing.License;
using UserLicenseManager = PostSharp.Sdk.Extensibility.Licensing.UserLicenseManager;

namespace PostSharp.HQ
{
    public partial class SetupWizard : AeroWizardWindow
    {
        /// <summary>
        /// Base for the bound data classes below; it lets WPF bindings refresh when a property
        /// setter reports its own name.
        /// </summary>
        internal class NotifyPropertyChanged : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged( string propertyName )
            {
                // The event is null when no binding has subscribed, so raising is skipped rather
                // than throwing.
                if ( this.PropertyChanged != null )
                {
                    this.PropertyChanged( this, new PropertyChangedEventArgs( propertyName ) );
                }
            }
        }

        /// <summary>
        /// Bindable parts of a person's name. The wizard fills it from NameParser or edits it
        /// through the evaluation form.
        /// </summary>
        internal class UserName : NotifyPropertyChanged
        {
#region Fields

            private string firstName;
            private string initials;
            private string lastName;

            private string salutation;

#endregion

#region Constructors

            /// <summary>
            /// Values are stored directly in the fields, so building an instance raises no change
            /// notifications.
            /// </summary>
            public UserName( string firstName, string lastName, string initials, string salutation, string suffix )
            {
                this.firstName = firstName;

                this.lastName = lastName;
                this.initials = initials;

                this.salutation = salutation;
            }

            public UserName() {}

#endregion

#region Properties

            public string FirstName
            {
                get
                {
                    return this.firstName;
                }
                set
                {
                    this.firstName = value;
                    this.OnPropertyChanged( "FirstName" );
                }
            }

            public string Initials
            {
                get
                {
                    return this.initials;
                }
                set
                {
                    this.initials = value;
                    this.OnPropertyChanged( "Initials" );
                }
            }

            public string LastName
            {
                get
                {
                    return this.lastName;
                }
                set
                {
                    this.lastName = value;
                    this.OnPropertyChanged( "LastName" );
                }
            }

            public string Salutation
            {
                get
                {
                    return this.salutation;
                }
                set
                {
                    this.salutation = value;
                    this.OnPropertyChanged( "Salutation" );
                }
            }

#endregion

#region Methods

            /// <summary>
            /// Used only for diagnostics; it lists the stored fields in a fixed order.
            /// </summary>
            public override string ToString()
            {
                return string.Format( "FirstName={0}, LastName={1}, Initials={2}, Salutation={3}", this.firstName, this.lastName, this.initials, this.salutation );
            }

#endregion
        }

#region Fields

        /// <summary>
        /// Shared opening of the license-conditions text; SetLicenseConditions and
        /// NoLicenseButton_OnClick both start their text with it.
        /// </summary>
        private const string licenseConditionsSentence = "You are entering the agreement under the terms of the ";

        /// <summary>
        /// Single data object used as the window's DataContext. Its initial server URL is replaced
        /// in the constructor when the registered key is itself a server URL.
        /// </summary>
        private readonly Data data = new Data { LicenseServerUrl = "http://server/BrineMexLicenseServer" };

        /// <summary>
        /// Set only in the InstallVsx and FirstSetup flows; in other flows it keeps the enum's
        /// default value, which the start-page routing compares against None.
        /// </summary>
        private readonly VsxInstallerAction installVsxAction;

        /// <summary>
        /// Tells the start page and DoInstall whether to go on to the license pages after the
        /// extension step instead of finishing.
        /// </summary>
        private readonly bool needLicense;

        /// <summary>
        /// Guards the one-time load of the license RTF so going back and forth to the agreement
        /// page does not reload it.
        /// </summary>
        private bool licenseAgreementLoaded;

        /// <summary>
        /// Callback run when the user leaves the license agreement page; each path that leads to
        /// the agreement page sets it, and it may pick the next page through the event args.
        /// </summary>
        private Action<WizardSelectedPageChangeEventArgs> afterLicenseAgreementAction;

        /// <summary>
        /// Processes found locking the extension files by the last CheckLockingProcesses call; the
        /// lock page checks it again before installing.
        /// </summary>
        private IList<Process> lockingProcesses;
        /// <summary>
        /// URL of the last license server that passed a test. It is written from a worker thread
        /// and compared on the UI thread to skip retesting an unchanged URL.
        /// </summary>
        private string lastTestedLicenseServer;

        /// <summary>
        /// msiexec arguments built by GetRemovePreviousFeaturesCommand and used by the uninstall
        /// button.
        /// </summary>
        private string msiCommandLine;

        /// <summary>
        /// Running msiexec process, kept so the exit handler can dispose it.
        /// </summary>
        private Process process;

        /// <summary>
        /// Flow requested by the caller; the constructor already acts on it.
        /// </summary>
        private SetupWizardFlow flow;

#endregion

#region Constructors

        /// <summary>
        /// Fills the data from the current registration, adjusts buttons from the current license
        /// state, then selects the first page for the flow.
        /// </summary>
        public SetupWizard( SetupWizardFlow flow )
        {
            this.InitializeComponent();
            this.flow = flow;

            // A per-user key takes precedence over the all-users key; null means nothing is
            // registered at either level.
            var currentLicenseKey = UserLicenseManager.CurrentUserLicenseKey ?? UserLicenseManager.AllUsersLicenseKey;

            // Only a key that is itself a license server URL replaces the default server URL shown
            // on the server page.
            if ( currentLicenseKey != null && UserLicenseManager.IsLicenseServerUrl( currentLicenseKey ) )
            {
                this.data.LicenseServerUrl = currentLicenseKey;
            }

            var licenseManager = MainWindow.LicenseView.LicenseManager;

            // Each link in the chain is checked because the main window may have no license
            // manager or no user license yet.
            if ( licenseManager != null && licenseManager.UserLicense != null && licenseManager.UserLicense.LicenseType == LicenseType.Community )
            {
                this.requestStarterLicenseButton.Visibility = Visibility.Hidden;
            }


            // The evaluation button is enabled only when TryOpenEvaluationMode returns an object.
            this.startEvaluationButton.IsEnabled = UserLicenseManager.TryOpenEvaluationMode( true, true ) != null;

            // Must be set before the pages render so their bindings resolve against this data
            // object.
            this.DataContext = this.data;

            // Chooses the first page. FirstSetup selects none here, so the page chosen in markup
            // stays; its later routing happens when leaving startPage.
            switch ( flow )
            {
                case SetupWizardFlow.NeedLicense:
                    this.wizard.SelectedPage = this.needLicensePage;
                    this.needLicense = true;
                    break;

                case SetupWizardFlow.RegisterLicense:
                    this.wizard.SelectedPage = this.registerLicenseActionPage;
                    break;

                case SetupWizardFlow.StartEvaluationPeriod:
                    // This flow selects its page and sets the agreement callback inside
                    // SetupStartEvaluationWorkflow, the same path the start-evaluation button
                    // uses.
                    this.SetupStartEvaluationWorkflow();
                    break;

                case SetupWizardFlow.InstallVsx:
                    this.wizard.SelectedPage = this.vsxActionPage;
                    this.installVsxAction = VsxInstaller.GetSuggestedAction( ignoreLastCheck: true, ignoreUserSettings: true );
                    break;

                case SetupWizardFlow.FirstSetup:

                    // In first setup a license is requested only when no key is registered at
                    // either level.
                    this.needLicense = currentLicenseKey == null;

                    this.installVsxAction = VsxInstaller.GetSuggestedAction( ignoreLastCheck: true, ignoreUserSettings: true );

                    // Steps that will be skipped are shown greyed out with a different mark on the
                    // start page.
                    if ( !this.needLicense )
                    {
                        this.installLicenseTextBlock.Foreground = Brushes.Gray;
                        this.installLicenseMarkTextBlock.Text = "û";
                    }

                    // Only None and Upgrade change the text; any other action keeps the default
                    // wording from markup.
                    switch ( this.installVsxAction )
                    {
                        case VsxInstallerAction.None:

                            this.installVsxTextBlock.Foreground = Brushes.Gray;
                            this.installVsxMarkTextBlock.Text = "û";
                            break;

                        case VsxInstallerAction.Upgrade:
                            this.installVsxTextBlock.Text = "Update the Visual Studio extension.";
                            break;
                    }
                    break;
            }
        }

#endregion

#region Methods

        /// <summary>
        /// Opens the entered server URL through the shell so the user can inspect the server in a
        /// browser.
        /// </summary>
        private void TestLicenseServerHyperlink_OnClick( object sender, RoutedEventArgs routedEventArgs )
        {
            Process.Start( this.data.LicenseServerUrl );
        }

        /// <summary>
        /// Registers the key per user or for all users and returns false only when an elevated
        /// retry fails, after the error path has already closed the window. It runs on thread pool
        /// threads from SaveSettingsAsync and MeterLicenseRegistrationAsync.
        /// </summary>
        private bool SaveLicenseSettings( string licenseKey, bool allUsers )
        {
            if ( allUsers )
            {
                // We have to unregister the existing key first.
                UserLicenseManager.RegisterLicense( null, false );

                try
                {
                    // Writing for all users may need administrator rights; failures with those two
                    // exception types trigger the elevated retry below.
                    UserLicenseManager.RegisterLicense( licenseKey, true );
                }
                catch ( Exception e )
                {
                    // Relaunches this executable with the runas verb and a /register-all argument.
                    // Quotes in the key are escaped, so a key a"b becomes the argument text
                    // /register-all "a\"b"; a null key becomes an empty quoted string.
                    if ( e is System.Security.SecurityException || e is UnauthorizedAccessException )
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo
                                                         {
                                                             UseShellExecute = true,
                                                             FileName = typeof( Program ).Assembly.Location,
                                                             Arguments = "/register-all \"" + (licenseKey ?? "").Replace( "\"", "\\\"" ) + "\"",
                                                             Verb = "runas",
                                                         };

                        Process process;

                        try
                        {
                            process = Process.Start( startInfo );
                            // Blocks this worker thread until the elevated process ends, so the
                            // caller only continues after the registration is done.
                            process.WaitForExit();

                            // A nonzero exit code from the elevated process is treated as a failed
                            // registration.
                            if ( process.ExitCode != 0 )
                            {
                                this.SaveLicenseServerSettingsError();
                                return false;
                            }
                        }
                        catch ( Exception )
                        {
                            // User may manually cancel the UAC.
                            this.SaveLicenseServerSettingsError();
                            return false;
                        }
                    }
                    else
                    {
                        // Any other exception is rethrown to the caller unchanged.
                        throw;
                    }
                }
            }
            else
            {
                // Per-user registration has neither an unregister step nor an elevation retry.
                UserLicenseManager.RegisterLicense( licenseKey, false );
            }

            return true;
        }

        /// <summary>
        /// Called from worker threads, so the message box and close are marshalled to the UI
        /// thread; the window closes with a false dialog result.
        /// </summary>
        private void SaveLicenseServerSettingsError()
        {
            this.Dispatcher.Invoke( new Action( () =>
                                        {
                                            MessageBox.Show( this, "Cannot register the license settings for all users: the elevated process failed.", "Error", MessageBoxButton.OK, MessageBoxImage.Error );
                                            this.DialogResult = false;
                                            this.Close();
                                        } ) );
        }

        /// <summary>
        /// Tests the server URL on a thread pool thread and reports back through the UI-thread
        /// handlers below.
        /// </summary>
        private void TestLicenseServerAsync()
        {
            ThreadPool.QueueUserWorkItem( e =>
                                              {
                                                  string message;
                                                  License license;

                                                  // The URL is read from the bound data on the worker
                                                  // thread, so the value tested is the one current
                                                  // when the work item runs.
                                                  if ( UserLicenseManager.TestLicenseServer( this.data.LicenseServerUrl, out message, out license ) )
                                                  {
                                                      // Recording the tested URL lets the next Next press
                                                      // on the server page pass without a new test.
                                                      this.lastTestedLicenseServer = this.data.LicenseServerUrl;
                                                      this.OnTestLicenseServerAsyncSuccess( license );
                                                  }
                                                  else
                                                  {
                                                      // Normalizes the message to end with one period, for
                                                      // example " Timeout.. " becomes "Timeout.".
                                                      message = message.Trim().TrimEnd( '.' ) + ".";
                                                      this.lastTestedLicenseServer = null;
                                                      this.OnTestLicenseServerAsyncError( message );
                                                  }
                                              } );
        }

        /// <summary>
        /// Hides the wait panel, shows the error and enables Next again; since the last tested URL
        /// was cleared, the next press retests.
        /// </summary>
        private void OnTestLicenseServerAsyncError( string message )
        {
            this.Dispatcher.Invoke( new Action( () =>
                                        {
                                            this.licenseServerWaitPanel.Visibility = Visibility.Collapsed;
                                            this.licenseServerErrorTextBlock.Visibility = Visibility.Visible;
                                            this.licenseServerErrorTextBlock.Text = message;
                                            this.licenseServerPage.NextButtonEnabled = true;
                                        } ) );
        }

        /// <summary>
        /// After a successful test the wizard jumps straight to the agreement page, and the
        /// callback saves the server URL as the license key once the agreement is accepted.
        /// </summary>
        private void OnTestLicenseServerAsyncSuccess( License license )
        {
            this.Dispatcher.Invoke( new Action( () =>
                                        {
                                            this.licenseServerErrorTextBlock.Visibility = Visibility.Collapsed;
                                            this.licenseServerPage.NextButtonEnabled = true;
                                            this.wizard.SelectedPage = this.licenseAgreementPage;
                                            this.afterLicenseAgreementAction = args =>
                                                                                   {
                                                                                       // The all-users checkbox is read when the callback
                                                                                       // runs, not when the test succeeded.
                                                                                       this.SaveSettingsAsync( this.data.LicenseServerUrl, this.licenseKeyApplyAllUsersCheckBox.IsChecked.Value );
                                                                                       args.NewSelectedPage = this.finishPage;
                                                                                   };
                                            this.licenseServerWaitPanel.Visibility = Visibility.Hidden;
                                            this.SetLicenseConditions( license );
                                        } ) );
        }

        /// <summary>
        /// Builds the agreement sentence from a license: the shared prefix, the bold type name,
        /// then an optional licensee line and expiry date, ending with a period. For example a
        /// Commercial license without licensee or expiry reads "...terms of the Commercial
        /// License.".
        /// </summary>
        private void SetLicenseConditions( License license )
        {
            var inlines = new List<object>();
            inlines.Add( licenseConditionsSentence );
            string licenseType;

            if ( license.LicenseType == LicenseType.Community )
            {
                licenseType = "Community License";
            }
            else
            {
                // Any other type uses the enum name, so Corporate becomes "Corporate License".
                licenseType = license.LicenseType + " License";
            }

            inlines.Add( new Bold( new Run( licenseType ) ) );

            if ( license.Licensee != null )
            {
                inlines.Add( new LineBreak() );
                inlines.Add( "registered to " );
                inlines.Add( new Bold( new Run( license.Licensee ) ) );
            }

            if ( license.ValidTo != null )
            {
                inlines.Add( " expiring on " );
                inlines.Add( new Bold( new Run( license.ValidTo.Value.ToLongDateString() ) ) );
            }

            inlines.Add( "." );

            // Strings and inline elements are gathered in one object list and handed to the text
            // block together.
            this.licenseConditionsTextBox.Inlines.Set( inlines.ToArray() );
        }

        /// <summary>
        /// Central router for forward navigation. Each branch handles leaving one page: it may
        /// cancel the move (e.Cancel), pick another page (e.NewSelectedPage), or cancel and start
        /// background work that selects a page later.
        /// </summary>
        private void Wizard_OnSelectedPageChanging( object sender, WizardSelectedPageChangeEventArgs e )
        {
            // Finish and Cancel are never blocked or redirected.
            if ( (e.SelectionFlags & (WizardPageSelectionFlags.Finish | WizardPageSelectionFlags.Cancel)) != 0 )
            {
                return;
            }

            if ( e.OldSelectedPage == this.licenseServerPage )
            {
                // A URL that has not passed a test yet cancels the move and starts an async test;
                // on success the test itself selects the agreement page, and on failure the user
                // stays here.
                if ( this.lastTestedLicenseServer != this.data.LicenseServerUrl )
                {
                    this.licenseServerWaitPanel.Visibility = Visibility.Visible;
                    this.licenseServerPage.NextButtonEnabled = false;
                    this.licenseServerErrorTextBlock.Visibility = Visibility.Collapsed;
                    this.TestLicenseServerAsync();
                    e.Cancel = true;
                }
            }
            else if ( e.OldSelectedPage == this.pasteLicenseKeyPage )
            {
                // Check validity
                this.data.License = License.Deserialize( this.licenseKeyTextBox.Text );

                // A key that fails to parse or whose signature does not verify keeps the user on
                // the paste page with the invalid-key panel shown.
                if ( this.data.License == null || !this.data.License.VerifySignature() )
                {
                    this.licenseKeyInvalidPanel.Visibility = Visibility.Visible;
                    e.Cancel = true;
                }
                else
                {
                    // A valid key fills the conditions text now, so the following pages show it.
                    this.licenseKeyInvalidPanel.Visibility = Visibility.Hidden;
                    this.SetLicenseConditions( this.data.License );
                }
            }
            else if ( e.OldSelectedPage == this.licenseKeySummaryPage )
            {
                // A stored license string wins when set; otherwise the parsed license is
                // serialized again.
                string licenseKey = this.data.LicenseString ?? this.data.License.Serialize();

                // If this is a standard license, we meter it.
                switch ( this.data.License.LicenseType )
                {
                    case LicenseType.Commercial:
                    case LicenseType.Community:
                    case LicenseType.Corporate:
                    case LicenseType.Evaluation:
                        // Licenses of these types with a positive id are metered: navigation is
                        // cancelled and MeterLicenseRegistrationAsync selects the next page when
                        // done. Other types, or an id of zero or less, fall through to a direct
                        // save.
                        if ( this.data.License.LicenseId > 0 )
                        {
                            e.Cancel = true;
                            this.licenseKeyWaitPanel.Visibility = Visibility.Visible;
                            this.licenseKeyApplyAllUsersCheckBox.IsEnabled = false;
                            this.MeterLicenseRegistrationAsync( licenseKey, this.licenseKeyApplyAllUsersCheckBox.IsChecked.Value );
                            return;
                        }
                        break;

                }

                // The move continues normally while the save runs; SaveSettingsAsync selects the
                // finish page once the key is stored.
                this.SaveSettingsAsync( licenseKey, this.licenseKeyApplyAllUsersCheckBox.IsChecked.Value );
            }
            else if ( e.OldSelectedPage == this.startPage )
            {
                // Order of the first-setup steps: the extension when an action is pending, then
                // the license, otherwise straight to finish.
                if ( this.installVsxAction != VsxInstallerAction.None )
                {
                    e.NewSelectedPage = this.vsxActionPage;
                }
                else if ( this.needLicense )
                {
                    e.NewSelectedPage = this.needLicensePage;
                }
                else
                {
                    e.NewSelectedPage = this.finishPage;
                }
            }
            else if ( e.OldSelectedPage == this.licenseAgreementPage )
            {
                // Without a callback the wizard simply follows its default next page.
                if ( this.afterLicenseAgreementAction != null )
                {
                    this.afterLicenseAgreementAction( e );
                }
            }
            else if ( e.OldSelectedPage == this.lockVsxPage )
            {
                // Proceeds when no locking processes were recorded or a fresh check finds none;
                // otherwise the user stays on the lock page with the refreshed list.
                if ( this.lockingProcesses != null && this.lockingProcesses.Count > 0 && !this.CheckLockingProcesses() )
                {
                    e.Cancel = true;
                }
                else
                {
                    // DoInstall runs synchronously and returns the error, license or finish page.
                    e.NewSelectedPage = this.DoInstall();
                }
            }
            else if ( e.OldSelectedPage == this.requestEvaluationLicensePage )
            {
                // Check the validity of what the user entered.
                if ( !this.evaluationRegistrationForm.Validate() )
                {
                    // Validation failures keep the user on the form.
                    e.Cancel = true;
                }
                else
                {
                    e.NewSelectedPage = this.licenseAgreementPage;
                }
            }
            else if ( e.OldSelectedPage == this.requestStarterLicensePage )
            {
                // Builds a Community license locally from the names typed in the evaluation form,
                // with a fresh GUID for each request.
                var starterLicense = new License
                                         {
                                             Licensee = string.Format( "{0} {1}", this.data.Evaluation.Name.FirstName, this.data.Evaluation.Name.LastName ),
                                             LicenseType = LicenseType.Community,
                                             Product = LicensedProduct.PostSharp20,
                                             LicenseGuid = Guid.NewGuid()
                                         };

                this.data.License = starterLicense;
                this.SetLicenseConditions( starterLicense );
                e.NewSelectedPage = this.licenseAgreementPage;
                // After the agreement the starter key is saved, the registration details are
                // queued with that key, and the wizard moves to the finish page.
                this.afterLicenseAgreementAction = args =>
                                                       {
                                                           var serializedLicense = this.data.License.Serialize();
                                                           this.SaveSettingsAsync( serializedLicense,
                                                                                      this.licenseKeyApplyAllUsersCheckBox.IsChecked.Value );
                                                           this.UploadEvaluationFormAsync( serializedLicense );
                                                           args.NewSelectedPage = this.finishPage;
                                                       };
            }
        }

        /// <summary>
        /// Writes the registration as a text file in the upload queue directory on the calling
        /// thread, then runs upload maintenance. Any failure, including a missing directory that
        /// cannot be created, is swallowed.
        /// </summary>
        private void UploadEvaluationFormAsync( string licenseKey )
        {
            // The registration file is saved to the upload queue instead of being uploaded right away,
            // so that the wizard does not have to wait for the upload.
            try
            {
                if ( !Directory.Exists( UserSettings.UploadQueueDirectory ) )
                {
                    Directory.CreateDirectory( UserSettings.UploadQueueDirectory );
                }

                // Save the file.
                using ( var writer = File.CreateText( Path.Combine( UserSettings.UploadQueueDirectory, string.Format( "Registration-{0}.txt", Guid.NewGuid() ) ) ) )
                {
                    // One key=value pair per line; values are written as they are, so an empty
                    // field yields a line such as "Phone=".
                    writer.WriteLine( "FirstName={0}", this.data.Evaluation.Name.FirstName );
                    writer.WriteLine( "LastName={0}", this.data.Evaluation.Name.LastName );
                    writer.WriteLine( "Company={0}", this.data.Evaluation.Company );
                    writer.WriteLine( "Phone={0}", this.data.Evaluation.Phone );
                    writer.WriteLine( "Email={0}", this.data.Evaluation.Email );
                    writer.WriteLine( "LicenseKey={0}", licenseKey );
                    writer.WriteLine( "Version={0}", ApplicationInfo.Version );
                }

                // Trigger the upload manager.
                UploadManager manager = new UploadManager();
                manager.PerformMaintenance();


            }
            catch
            {
                // Upload failure is not a big deal.
            }
        }

        /// <summary>
        /// Saves on a thread pool thread. On success the finish page is selected; on failure
        /// SaveLicenseSettings has already shown the error and closed the window.
        /// </summary>
        private void SaveSettingsAsync( string licenseKey, bool allUsers )
        {
            ThreadPool.QueueUserWorkItem( e =>
                                              {
                                                  if ( !this.SaveLicenseSettings( licenseKey, allUsers ) )
                                                      return;

                                                  this.SaveSettingsComplete();
                                              } );
        }

        /// <summary>
        /// Marshals the page change to the UI thread because it is called from the worker thread.
        /// </summary>
        private void SaveSettingsComplete()
        {
            this.Dispatcher.Invoke( new Action( () => this.wizard.SelectedPage = this.finishPage ) );
        }

        /// <summary>
        /// Runs three steps on a thread pool thread in a fixed order: notify the registration as
        /// temporary, save the cleaned key, then notify it as final. A rejected first notification
        /// stops before anything is saved; the result of the final notification is not checked.
        /// </summary>
        private void MeterLicenseRegistrationAsync( string licenseString, bool allUsers )
        {
            ThreadPool.QueueUserWorkItem( e =>
                                              {
                                                  string licenseMessage;
                                                  SeverityType licenseSeverity;

                                                  // Register the temp key in order to have meetering working.
                                                  if ( !UserLicenseManager.NotifyLicenseRegistration( this.data.License, true, out licenseMessage, out licenseSeverity ) )
                                                  {
                                                      // Only an Error severity turns the warning into a
                                                      // hard stop; any other severity lets the user ignore
                                                      // it.
                                                      this.OnMeterLicenseRegistrationAsyncLicenseError( licenseSeverity == SeverityType.Error, licenseMessage );
                                                      return;
                                                  }

                                                  // Save the license.
                                                  if ( !this.SaveLicenseSettings( License.CleanLicenseString( licenseString ), allUsers ) )
                                                      return;

                                                  // Register the final key.
                                                  UserLicenseManager.NotifyLicenseRegistration( this.data.License, false, out licenseMessage, out licenseSeverity );

                                                  // Reached only after both notifications were sent
                                                  // and the save succeeded.
                                                  this.OnMeterLicenseRegistrationAsyncComplete();
                                              } );
        }

        /// <summary>
        /// Restores the controls that were disabled while metering ran and moves to the finish page
        /// on the UI thread.
        /// </summary>
        private void OnMeterLicenseRegistrationAsyncComplete()
        {
            this.Dispatcher.Invoke( new Action( () =>
                                        {
                                            this.licenseKeyWaitPanel.Visibility = Visibility.Hidden;
                                            this.licenseKeyApplyAllUsersCheckBox.IsEnabled = true;
                                            this.wizard.SelectedPage = this.finishPage;
                                        } ) );
        }

        /// <summary>
        /// Restores the same controls and shows the metering message on the warning page instead of
        /// finishing.
        /// </summary>
        private void OnMeterLicenseRegistrationAsyncLicenseError( bool error, string message )
        {
            this.Dispatcher.Invoke( new Action( () =>
                                        {
                                            this.licenseKeyWaitPanel.Visibility = Visibility.Hidden;
                                            this.licenseKeyApplyAllUsersCheckBox.IsEnabled = true;
                                            this.licenseMeteringWarningTextBlock.Text = message;
                                            // The ignore button stays disabled for errors, so the
                                            // user can only go back.
                                            this.licenseMeteringWarningIgnoreButton.IsEnabled = !error;
                                            this.wizard.SelectedPage = this.licenseKeyWarningPage;
                                        } ) );
        }

        /// <summary>
        /// Registers the text box content as typed, on the UI thread and without
        /// SaveLicenseSettings, then sends the final notification and finishes.
        /// </summary>
        private void LicenseMeteringWarningIgnoreButton_OnClick( object sender, RoutedEventArgs routedEventArgs )
        {
            UserLicenseManager.RegisterLicense( this.licenseKeyTextBox.Text, this.licenseKeyApplyAllUsersCheckBox.IsChecked.Value );

            string licenseMessage;
            SeverityType licenseSeverity;

            UserLicenseManager.NotifyLicenseRegistration( this.data.License, false, out licenseMessage, out licenseSeverity );
            this.wizard.SelectedPage = this.finishPage;
        }

        /// <summary>
        /// Runs after a page is shown. The finish page asks running processes of the product to
        /// close, and the agreement page loads its RTF text once.
        /// </summary>
        private void Wizard_OnSelectedPageChanged( object sender, WizardSelectedPageChangeEventArgs e )
        {
            if ( e.NewSelectedPage == this.finishPage )
            {
                if ( !UserLicenseManager.ClosePostSharpProcesses() )
                {
                    // When the processes could not all be closed, a message asks the user to close
                    // them.
                    this.closeTrayIconsMessageTextBlock.Visibility = Visibility.Visible;
                }
            }
            else if ( e.NewSelectedPage == this.licenseAgreementPage && !this.licenseAgreementLoaded )
            {
                this.licenseAgreementLoaded = true;

                TextRange text = new TextRange( this.flowDocument.ContentStart, this.flowDocument.ContentEnd );

                // The resource name must match the embedded file's namespace path; the stream is
                // read into the flow document in RTF format.
                text.Load( this.GetType().Assembly.GetManifestResourceStream( "PostSharp.HQ.Resources.License.rtf" ), DataFormats.Rtf );
            }
        }

        private void StartEvaluationButton_OnClick( object sender, RoutedEventArgs routedEventArgs )
        {
            this.SetupStartEvaluationWorkflow();
        }

        /// <summary>
        /// Shows the evaluation form with "Evaluation License" conditions preset, prefills the form
        /// from the registry when possible, and sets the callback for the agreement page.
        /// </summary>
        private void SetupStartEvaluationWorkflow()
        {
            this.SetLicenseConditions( new License { LicenseType = LicenseType.Evaluation } );
            try
            {
                // GetUserInfo throws when the registry has no user name, so the form keeps its
                // empty data in that case.
                this.data.Evaluation = UserInfo.GetUserInfo();
            }
            catch
            {
                // It's better to igore the error than to notify it.
            }
            this.wizard.SelectedPage = this.requestEvaluationLicensePage;

            // The callback queues the form with the literal "evaluation" in place of a key, opens
            // evaluation mode, finishes, and clears itself so a second pass through the agreement
            // page does nothing extra.
            this.afterLicenseAgreementAction = e =>
                                                   {
                                                       this.UploadEvaluationFormAsync( "evaluation" );

                                                       // Create a transient evaluation file to get the evaluation information imprinted on the main window.
                                                       UserLicenseManager.TryOpenEvaluationMode( true, false );

                                                       e.NewSelectedPage = this.finishPage;
                                                       this.afterLicenseAgreementAction = null;
                                                   };
        }

        /// <summary>
        /// Offers an anonymous license only when nothing or only an evaluation is installed;
        /// otherwise it finishes without touching the key.
        /// </summary>
        private void NoLicenseButton_OnClick( object sender, RoutedEventArgs routedEventArgs )
        {
            var currentLicense = MainWindow.LicenseView.LicenseManager.UserLicense;
            if ( currentLicense == null || currentLicense.LicenseType == LicenseType.Evaluation )
            {
                this.wizard.SelectedPage = this.licenseAgreementPage;
                this.licenseConditionsTextBox.Inlines.Set( licenseConditionsSentence,
                                                              new Bold( new Run( "Anonymous License" ) ),
                                                              "." );
                // This callback does not set NewSelectedPage; SaveSettingsAsync selects the finish
                // page once the anonymous key is stored.
                this.afterLicenseAgreementAction = args =>
                                                       {
                                                           // Install an anonymous license key so we don't display the license key screen anymore.
                                                           var licenseKey = new License
                                                                                {
                                                                                    LicenseType = LicenseType.Anonymous,
                                                                                }.Serialize();

                                                           this.SaveSettingsAsync( licenseKey, this.licenseKeyApplyAllUsersCheckBox.IsChecked.Value );
                                                       };
            }
            else
            {
                // Or If a license has already be installed, don't update the license key and ask nothing.
                this.wizard.SelectedPage = this.finishPage;
            }
        }

        /// <summary>
        /// Returns true only when an extension action is pending and no 2.0 extension is installed.
        /// On false it has either set the error text or selected the uninstall page when older
        /// features can be removed.
        /// </summary>
        private bool CheckVsxInstallation()
        {
            if ( VsxInstaller.GetSuggestedAction( ignoreLastCheck: true, ignoreUserSettings: true ) == VsxInstallerAction.None )
            {
                this.SetError( "The Visual Studio Extension is already installed." );
                return false;
            }

            // The "2.0" extension must be removed first; if msiexec has nothing to remove, the
            // user gets an error instead of the uninstall page.
            if ( VsxInstaller.GetInstalledVsx( "2.0" ) != null )
            {
                this.msiCommandLine = GetRemovePreviousFeaturesCommand();

                // Technically, VS could be closed right now. We ignore this corner case because it's ok to let DoInstall show this error.
                if ( this.msiCommandLine != null )
                {
                    this.wizard.SelectedPage = this.uninstallVsxPage;
                    return false;
                }
                else
                {
                    this.SetError( "The Visual Studio Extension of PostSharp 2.0 must be uninstalled before the one of PostSharp 2.1 can be installed." );
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Install path: the installation check, then the locking check; DoInstall runs only when
        /// both pass, otherwise the lock page lists the blocking processes.
        /// </summary>
        private void InstallButton_OnClick( object sender, RoutedEventArgs routedEventArgs )
        {
            if ( !this.CheckVsxInstallation() )
            {
                this.wizard.SelectedPage = this.vsxErrorPage;
                return;
            }


            if ( this.CheckLockingProcesses() )
            {
                this.wizard.SelectedPage = this.DoInstall();
            }
            else
            {
                this.wizard.SelectedPage = this.lockVsxPage;
            }
        }

        /// <summary>
        /// Returns true when nothing locks the extension; otherwise it refills the lock page list
        /// with the main window title of each locking process and returns false.
        /// </summary>
        private bool CheckLockingProcesses()
        {
            this.lockingProcesses = VsxInstaller.GetLockingProcesses();

            if ( this.lockingProcesses == null || this.lockingProcesses.Count == 0 )
            {
                return true;
            }
            else
            {
                this.lockVsxListBox.Children.Clear();
                foreach ( var process in this.lockingProcesses )
                {
                    this.lockVsxListBox.Children.Add( new TextBlock( new Bold( new Run( process.MainWindowTitle ) ) ) );
                }

                return false;
            }
        }

        /// <summary>
        /// Installs the extension and returns the page to show next: the error page with the
        /// exception message, the license page when a license is still needed, or the finish page.
        /// </summary>
        private WizardPage DoInstall()
        {
            try
            {
                VsxInstaller.Install();
            }
            catch ( Exception ex )
            {
                this.SetError( ex.Message );
                return this.vsxErrorPage;
            }

            // The note about closing Visual Studio appears only after a successful install.
            this.closeVisualStudioTextBlock.Visibility = Visibility.Visible;

            if ( this.needLicense )
            {
                // We need a license, so we don't stop the installation.
                return this.needLicensePage;
            }
            else
            {
                return this.finishPage;
            }
        }

        /// <summary>
        /// Only sets the text; the caller selects the page that shows it.
        /// </summary>
        private void SetError( string text )
        {
            this.errorTextBlock.Text = text;
        }

        /// <summary>
        /// Stores the answer so the extension question is not asked again, then closes.
        /// </summary>
        private void NoButton_OnClick( object sender, RoutedEventArgs routedEventArgs )
        {
            UserSettings.SetInstallVsxAskQuestion( false );
            this.Close();
        }

        private void LaterButton_OnClick( object sender, RoutedEventArgs routedEventArgs )
        {
            this.Close();
        }

        /// <summary>
        /// Builds msiexec arguments that remove the installed older extension features. Each
        /// dictionary key is a component code looked up for its product code, and the feature named
        /// in the value is added when installed locally. With both found the result is "/i
        /// {product} REMOVE=VisualStudio2008Package,VisualStudio2010Vsix /qb"; with none it returns
        /// null.
        /// </summary>
        private static string GetRemovePreviousFeaturesCommand()
        {
            var features = new Dictionary<string, string>()
                {
                    {"{B118E11E-52BB-43C6-9E88-0A0E5011AA13}", "VisualStudio2008Package"},
                    {"{FFA1931B-9A2E-410F-BCEF-7A8B66517B4F}", "VisualStudio2010Vsix"},
                };

            // 39 characters holds a braced GUID of 38 characters plus the terminating null written
            // by the MSI call.
            StringBuilder buffer = new StringBuilder( 39 );
            string removeList = "";

            foreach ( var feature in features )
            {
                // Zero is the Win32 success code; a failed lookup skips that feature.
                if ( MsiGetProductCode( feature.Key, buffer ) == 0 )
                {
                    INSTALLSTATE state = MsiQueryFeatureState( buffer.ToString(), feature.Value );

                    if ( state == INSTALLSTATE.INSTALLSTATE_LOCAL )
                    {
                        // Feature names are comma-separated, as the REMOVE property expects.
                        if ( removeList != "" )
                            removeList += ",";

                        removeList += feature.Value;
                    }
                }
            }

            if ( removeList != "" )
            {
                // The buffer holds the product code from the most recent successful lookup; /qb
                // runs msiexec with a basic progress UI.
                return string.Format( "/i {0} REMOVE={1} /qb", buffer, removeList );
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Starts msiexec with the stored arguments and disables the button while it runs. Exited
        /// is subscribed before raising is enabled, and HasExited covers a process that ended
        /// before that.
        /// </summary>
        private void uninstallVsxButton_Click( object sender, RoutedEventArgs e )
        {
            this.uninstallVsxButton.IsEnabled = false;

            ProcessStartInfo startInfo = new ProcessStartInfo
                                             {
                                                 FileName = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.System ), "msiexec.exe" ),
                                                 Arguments = this.msiCommandLine,
                                                 UseShellExecute = false
                                             };

            this.process = Process.Start( startInfo );
            this.process.Exited += this.OnProcessExit;
            this.process.EnableRaisingEvents = true;

            if ( this.process.HasExited )
            {
                this.OnProcessExit( this, EventArgs.Empty );
            }
        }

        /// <summary>
        /// Raised on a non-UI thread when msiexec ends; the process object is disposed there and
        /// the follow-up runs through the dispatcher.
        /// </summary>
        private void OnProcessExit( object sender, EventArgs eventArgs )
        {
            this.process.Dispose();
            this.Dispatcher.Invoke( new Action( this.OnProcessExitSync ) );
        }

        /// <summary>
        /// Re-enables the button and repeats the installation check, so the install goes ahead only
        /// if the uninstall removed the old features.
        /// </summary>
        private void OnProcessExitSync()
        {
            this.uninstallVsxButton.IsEnabled = true;

            if ( this.CheckVsxInstallation() )
            {
                this.wizard.SelectedPage = this.DoInstall();
            }
            else
            {
                this.wizard.SelectedPage = this.vsxErrorPage;
            }
        }

        /// <summary>
        /// Opens the editions page in the shell and ends the wizard on the finish page.
        /// </summary>
        private void GetLicenseKeyButton_OnClick( object sender, RoutedEventArgs routedEventArgs )
        {
            Process.Start( Links.CompareEditions );
            this.wizard.SelectedPage = this.finishPage;
        }

        /// <summary>
        /// MSI interop: the query takes a product code and feature name and returns the feature's
        /// install state.
        /// </summary>
        [DllImport( "msi.dll", EntryPoint = "MsiQueryFeatureState", CharSet = CharSet.Unicode )]
        private static extern INSTALLSTATE MsiQueryFeatureState( [MarshalAs( UnmanagedType.LPWStr )] string szProduct, [MarshalAs( UnmanagedType.LPWStr )] string szFeature );

        /// <summary>
        /// Fills the buffer with the product code owning the given component and returns a Win32
        /// status code.
        /// </summary>
        [DllImport( "msi.dll", EntryPoint = "MsiGetProductCode", CharSet = CharSet.Unicode )]
        private static extern int MsiGetProductCode( string szComponent, [Out] StringBuilder lpProductBuf );

        /// <summary>
        /// Values returned by MsiQueryFeatureState; only INSTALLSTATE_LOCAL is compared here.
        /// </summary>
        private enum INSTALLSTATE
        {
            INSTALLSTATE_NOTUSED = -7, // component disabled
            INSTALLSTATE_BADCONFIG = -6, // configuration data corrupt
            INSTALLSTATE_INCOMPLETE = -5, // installation suspended or in progress
            INSTALLSTATE_SOURCEABSENT = -4, // run from source, source is unavailable
            INSTALLSTATE_MOREDATA = -3, // return buffer overflow
            INSTALLSTATE_INVALIDARG = -2, // invalid function argument
            INSTALLSTATE_UNKNOWN = -1, // unrecognized product or feature
            INSTALLSTATE_BROKEN = 0, // broken
            INSTALLSTATE_ADVERTISED = 1, // advertised feature
            INSTALLSTATE_REMOVED = 1, // component being removed (action state, not settable)
            INSTALLSTATE_ABSENT = 2, // uninstalled (or action state absent but clients remain)
            INSTALLSTATE_LOCAL = 3, // installed on local drive
            INSTALLSTATE_SOURCE = 4, // run from source, CD or net
            INSTALLSTATE_DEFAULT = 5, // use default, local or source
        }

        /// <summary>
        /// State shared by the pages through data binding: license server URL, parsed license and
        /// the evaluation form.
        /// </summary>
        internal class Data : NotifyPropertyChanged
        {
            private bool isLicenseServerInfoComplete;

            private string licenseServerUrl;

            private UserInfo evaluation = new UserInfo();

            private License license;

            public string LicenseServerUrl
            {
                get
                {
                    return this.licenseServerUrl;
                }
                set
                {
                    // Completeness is recomputed on every assignment, including the field
                    // initializer in the wizard, before the URL is stored.
                    this.IsLicenseServerInfoComplete = UserLicenseManager.IsLicenseServerUrl( value );
                    this.licenseServerUrl = value;
                    this.OnPropertyChanged( "LicenseServerUrl" );
                }
            }

            public bool IsLicenseServerInfoComplete
            {
                get
                {
                    return this.isLicenseServerInfoComplete;
                }
                private set
                {
                    this.isLicenseServerInfoComplete = value;
                    this.OnPropertyChanged( "IsLicenseServerInfoComplete" );
                }
            }

            /// <summary>
            /// Plain property without change notification; when set it takes precedence over
            /// re-serializing License on the summary page.
            /// </summary>
            public string LicenseString { get; set; }

            public License License
            {
                get
                {
                    return this.license;
                }
                set
                {
                    this.license = value;
                    this.OnPropertyChanged( "License" );
                }
            }

            public UserInfo Evaluation
            {
                get
                {
                    return this.evaluation;
                }
                set
                {
                    this.evaluation = value;
                    this.OnPropertyChanged( "Evaluation" );
                }
            }
        }

        /// <summary>
        /// Contact details for the evaluation form and registration file, with a nested name.
        /// </summary>
        internal class UserInfo : NotifyPropertyChanged
        {
#region Fields

            private string company;

            private string email;

            private UserName name;

            private string phone;

#endregion

#region Properties

            public string Company
            {
                get
                {
                    return this.company;
                }
                set
                {
                    this.company = value;
                    this.OnPropertyChanged( "Company" );
                }
            }

            public string Email
            {
                get
                {
                    return this.email;
                }
                set
                {
                    this.email = value;
                    this.OnPropertyChanged( "Email" );
                }
            }

            public UserName Name
            {
                get
                {
                    return this.name;
                }
                set
                {
                    this.name = value;
                    this.OnPropertyChanged( "Name" );
                }
            }

            public string Phone
            {
                get
                {
                    return this.phone;
                }
                set
                {
                    this.phone = value;
                    this.OnPropertyChanged( "Phone" );
                }
            }

#endregion

#region Methods

            /// <summary>
            /// Reads the users email id from the registry.
            /// </summary>
            /// <returns>
            /// The user's email id if found, other wise null.
            /// </returns>
            private static string GetEmailAddress()
            {
                // these are the characters we want to trim off the string: space, null and tab.
                char[] trimChars = new char[] { ' ', '\0', '\t' };

                // see http://msdn.microsoft.com/library/en-us/cdomsg/html/b810f43b-1722-47a1-9d19-46becfcf82f0.asp for information on how this is stored in the registry
                string userProfiles = Registry.GetValue( @"HKEY_CURRENT_USER\Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles", "DefaultProfile", null ) as string;

                // When DefaultProfile is missing the string is null, and the concatenation opens
                // the Profiles key itself.
                RegistryKey outlookSettings =
                   Registry.CurrentUser.OpenSubKey( @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\" + userProfiles );

                // Without the key there is no address to read.
                if ( outlookSettings == null )
                {
                    return null;
                }

                // Iterate the Different subkeys in Outlook, look for emaill address field.
                foreach ( string subKey in outlookSettings.GetSubKeyNames() )
                {
                    RegistryKey ss = outlookSettings.OpenSubKey( subKey );
                    // The value, when present, is cast to a byte array; the first subkey that has
                    // it wins.
                    byte[] value = (byte[])ss.GetValue( "001f6607" );
                    if ( value != null )
                    {
                        // The bytes are decoded as UTF-16 and trailing spaces, nulls and tabs are
                        // trimmed.
                        return Encoding.Unicode.GetString( value ).Trim( trimChars );
                    }
                }
                return null;
            }

            /// <summary>
            /// Reads name and company from the registry values shown, the e-mail address from the
            /// profile keys, and splits the name. A missing user name reaches SplitFullName as null
            /// and throws, so callers must handle exceptions.
            /// </summary>
            public static UserInfo GetUserInfo()
            {
                string userName = Registry.GetValue( @"HKEY_CURRENT_USER\Software\Microsoft\Office\Common\UserInfo", "UserName", null ) as string;
                string company = Registry.GetValue( @"HKEY_CURRENT_USER\Software\Microsoft\Office\Common\UserInfo", "Company", null ) as string;
                string email = GetEmailAddress();

                UserName name = NameParser.SplitFullName( userName );
                return new UserInfo( company, email, name );
            }

            /// <summary>
            /// Starts with an empty name object so bindings to Name.FirstName have a target.
            /// </summary>
            public UserInfo()
            {
                this.name = new UserName();
            }

            /// <summary>
            /// Used by GetUserInfo; fields are set directly without notifications.
            /// </summary>
            private UserInfo( string company, string email, UserName name )
            {
                this.company = company;

                this.email = email;
                this.name = name;
            }

            public override string ToString()
            {
                return string.Format( "Name={{{0}}}, Company={1}, Email={2}", this.name, this.company, this.email );
            }

            /// <summary>
            /// Splits a full name into salutation, leading words, initials and the trailing group
            /// using fixed word lists and case rules.
            /// </summary>
            private static class NameParser
            {
#region Static Fields

                /// <summary>
                /// Compared ignoring case after dots are removed, so "jr." matches "Jr".
                /// </summary>
                private static readonly string[] suffixes = { "I", "II", "III", "IV", "V", "Senior", "Junior", "Jr", "Sr", "PhD", "APR", "RPh", "PE", "MD", "MA", "DMD", "CME" };

                /// <summary>
                /// Lowercase particles that start a compound final name such as "van Beethoven";
                /// matched after lowercasing, dots kept.
                /// </summary>
                private static readonly string[] vonWords = { "vere", "von", "van", "de", "del", "della", "di", "da", "pietro", "vanden", "du", "st.", "st", "la", "ter" };

#endregion

#region Methods

                /// <summary>
                /// Leading words go to last_name, initials to initials, and the last word (or the
                /// group starting at a particle) to first_name; last_name is then passed as the
                /// constructor's first argument. "Dr. John A. Smith" gives salutation "Dr.",
                /// leading "John", initials "A.", trailing "Smith". An empty or whitespace-only
                /// name throws when reading the first word.
                /// </summary>
                public static UserName SplitFullName( string full_name )
                {
                    // Words starting with "(" are dropped after splitting on spaces, so "John
                    // (Jack) Smith" is parsed as "John Smith".
                    full_name = full_name.Trim();

                    // First, split names by space
                    string[] words = full_name.Split( new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );

                    // Then we remove words starting with a parenthesis.
                    List<string> split_words = words.Where( word => word[0] != '(' ).ToList();

                    // Count after removing parenthesized words; salutation and suffix checks below
                    // use this filtered list.
                    int array_length = split_words.Count;

                    // Then we check for a salutation and a suffix.
                    string salutation = IsSalutation( split_words[0] );

                    string suffix = IsSuffix( split_words[split_words.Count - 1] );

                    string last_name = "";
                    string first_name = "";
                    string initials = "";


                    // A recognized salutation is skipped; the start index 0 or 1 is also the
                    // "first word" test used in the loop.
                    int i = salutation != null ? 1 : 0;

                    // Loop names
                    int length = suffix != null ? array_length - 1 : array_length;
                    // Stops one short of the end (suffix excluded) so the last word is always left
                    // for the trailing group below.
                    for ( ; i < length - 1; i++ )
                    {
                        string name = split_words[i];
                        // A particle ends the leading words unless it is the first word; "Ludwig
                        // van Beethoven" gives leading "Ludwig" and trailing "Van Beethoven".
                        if ( IsCompoundLname( name ) && i != (salutation == null ? 0 : 1) )
                        {
                            break;
                        }
                        else if ( IsInitial( name ) )
                        {
                            // If we are on the first name, this is part of the first_name
                            if ( i == (salutation == null ? 0 : 1) )
                            {
                                // An initial as the first word joins the leading words only when
                                // the next word is also an initial, e.g. "J. R. Smith" puts "J."
                                // there and "R." in initials.
                                if ( IsInitial( split_words[i + 1] ) )
                                {
                                    last_name += " " + name.ToUpper();
                                }
                                else
                                {
                                    initials += " " + name.ToUpper();
                                }
                            }
                            else // If any later in the name, then we have a middle_name, so we dont add this to the last_name field
                            {
                                initials += " " + name.ToUpper();
                            }
                        }
                        else
                        {
                            // Ordinary words join the leading group with their case fixed.
                            last_name += " " + FixCase( name );
                        }
                    }

                    // Process last word
                    if ( length - (salutation == null ? 0 : 1) > 1 )
                    {
                        for ( ; i < length; i++ )
                        {
                            first_name += " " + FixCase( split_words[i] );
                        }
                    }
                    else
                    {
                        last_name = FixCase( split_words[i] );
                    }

                    return new UserName( last_name.Trim(), first_name.Trim(), initials.Trim(), salutation, suffix );
                }

                /// <summary>
                /// Lowercases and strips dots, then maps the word to a canonical form, e.g. "MISS"
                /// to "Ms."; any other word returns null.
                /// </summary>
                private static string IsSalutation( string word )
                {
                    word = word.ToLower().Replace( ".", "" );

                    if ( word == "mr" || word == "master"
                         || word == "mister" )
                    {
                        return "Mr.";
                    }
                    else if ( word == "mrs" )
                    {
                        return "Mrs.";
                    }
                    else if ( word == "miss" || word == "ms" )
                    {
                        return "Ms.";
                    }
                    else if ( word == "dr" )
                    {
                        return "Dr.";
                    }
                    else if ( word == "rev" )
                    {
                        return "Rev.";
                    }
                    else if ( word == "fr" )
                    {
                        return "Fr.";
                    }
                    else
                    {
                        return null;
                    }
                }

                /// <summary>
                /// Returns the list's own spelling, so "phd." yields "PhD"; no match returns null.
                /// </summary>
                private static string IsSuffix( string word )
                {
                    word = word.Replace( ".", "" );

                    return suffixes.FirstOrDefault( suffix => String.Equals( suffix, word, StringComparison.OrdinalIgnoreCase ) );
                }

                /// <summary>
                /// Exact match against the particle list after lowercasing, so "De" matches and
                /// "Dela" does not.
                /// </summary>
                private static bool IsCompoundLname( string word )
                {
                    word = word.ToLower();

                    return vonWords.Contains( word );
                }

                /// <summary>
                /// One character, or one character followed by a period, counts as an initial: "A"
                /// and "A." do, "Al" does not.
                /// </summary>
                private static bool IsInitial( string word )
                {
                    return word.Length == 1 || (word.Length == 2 && word[1] == '.');
                }

                /// <summary>
                /// True only when the word has at least one ASCII uppercase and one ASCII lowercase
                /// letter, so "McDonald" keeps its case while "MCDONALD" does not.
                /// </summary>
                private static bool IsCamelCase( string word )
                {
                    if ( Regex.IsMatch( word, "[A-Z]" ) && Regex.IsMatch( word, "[a-z]" ) )
                    {
                        return true;
                    }

                    return false;
                }

                /// <summary>
                /// Fixes case per hyphen-separated part and then per dot-separated part:
                /// "jean-paul" becomes "Jean-Paul", which the dot pass keeps because it is now
                /// mixed case.
                /// </summary>
                private static string FixCase( string word )
                {
                    word = FixCase( "-", word );
                    word = FixCase( ".", word );

                    return word;
                }

                private static string FixCase( string seperator, string word )
                {
                    // Empty pieces are dropped, so "a--b" becomes "A-B" and every remaining piece
                    // has a first character for the indexing below.
                    string[] seperated_words = word.Split( new string[] { seperator }, StringSplitOptions.RemoveEmptyEntries );

                    List<string> fixed_words = new List<string>();
                    foreach ( string new_word in seperated_words )
                    {
                        if ( IsCamelCase( new_word ) )
                        {
                            fixed_words.Add( new_word );
                        }
                        else
                        {
                            // Non-mixed-case pieces get an uppercase first letter and a lowercase
                            // rest: "DONALD" becomes "Donald".
                            fixed_words.Add( new string( new_word[0], 1 ).ToUpper() + new_word.Substring( 1 ).ToLower() );
                        }
                    }

                    return String.Join( seperator, fixed_words.ToArray() );
                }

#endregion
            }

#endregion
        }
    }
#endregion
}
