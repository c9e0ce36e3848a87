/*
 * Runs the main PostSharp window. At construction it reads user settings and installation state,
 * then shows the current license status. Hyperlink clicks open a local WPF page in a Frame, a web
 * page in an embedded WebBrowser, an external browser, a process or a dialog. OpenPage and
 * OpenWebPage each show one content control and collapse the other. UpdateLicenseInformation
 * rebuilds the license text from a fresh UserLicenseManager; it runs at construction and again
 * after each action that can change the license.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Utilities;
using PostSharp.DiagnosticConsole;
using Links = PostSharp.HQ.Links;
using Run = System.Windows.Documents.Run;
using User = PostSharp.Sdk.User;
using PostSharp.UI.Ceip;

namespace PostSharp.UI
{
    /// <summary>
    /// Chooses what the second constructor shows first: the home web page, the participation
    /// options with the support section expanded, or the licensing section expanded.
    /// </summary>
    public enum MainWindowInitialPage
    {
        Default,
        CeipOptions,
        License
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private UserLicenseManager licenseManager;

        [DllImport( "Wininet.dll" )]
    private static extern bool InternetSetCookie(string lpszUrl, string lpszCookieName, string lpszCookieData);

        public MainWindow()
        {
            this.InitializeComponent();

            // The check boxes start from the persisted settings, and their click handlers write
            // any change back.
            this.disableNewVersionMessageCheckBox.IsChecked = User.UserSettings.UpdateMessageDisabled;
            this.disableExpirationMessageCheckBox.IsChecked = User.UserSettings.LicenseMessagesDisabled;
            // A missing all-users registry key is treated as PostSharp not being installed: the
            // status text changes and the MSBuild repair link is hidden.
            if (User.UserSettings.OpenRegistryKey(allUsers: true) == null)
            {
                this.productInstalledTextBlock.Text = "PostSharp is not installed on this machine.";
                this.fixMsbuildIntegrationTextBlock.Visibility = Visibility.Collapsed;

                if (User.VsxInstaller.IsVisualStudioInstalled())
                {
                    Version version = User.VsxInstaller.GetInstalledVsx();

                    // A null version means no Visual Studio extension is present, so the install
                    // prompt is shown. Otherwise the upgrade prompt appears only when
                    // IsUpgradeAvailable returns true for the installed version.
                    if(version == null)
                        this.installVsxTextBlock.Visibility = Visibility.Visible;
                    else if (User.VsxInstaller.IsUpgradeAvailable(version))
                        this.upgradeVsxTextBlock.Visibility = Visibility.Visible;
                    
                    
                }
            }


            this.UpdateLicenseInformation();
        }

        /// <summary>
        /// Chains to the parameterless constructor, so settings, install prompts and license text
        /// are in place before the initial page is chosen. The License case opens no content page;
        /// it only rearranges the expanders.
        /// </summary>
        public MainWindow(MainWindowInitialPage initialPage)
            : this()
        {
            switch (initialPage)
            {
                case MainWindowInitialPage.Default:
                    OpenWebPage(Links.Home, false);
                    break;
                case MainWindowInitialPage.CeipOptions:
                    // Display Participation Settings.
                    this.OpenPage(new Ceip.CeipOptionsPage());

                    // Expand the Getting Support Expander.
                    this.gettingSupportExpander.IsExpanded = true;
                    // Collapsing the help section leaves the support section as the open one.
                    this.gettingHelpExpander.IsExpanded = false;
                    break;
                case MainWindowInitialPage.License:
                    this.licensingExpander.IsExpanded = true;
                    this.gettingHelpExpander.IsExpanded = false;
                    break;
            }


        }


        public static void OpenExternalBrowser(string url)
        {
            Process.Start(url.Replace("://embedded", "://www"));
        }

        /// <summary>
        /// Shows a local WPF page in the frame and hides the web browser and the full-browser link,
        /// which applies only to web content.
        /// </summary>
        private void OpenPage(Page page)
        {
            this.openInFullBrowserBlock.Visibility = Visibility.Collapsed;
            this.frame.Visibility = Visibility.Visible;
            this.webBrowser.Visibility = Visibility.Collapsed;
            this.frame.Navigate(page);
        }

        private void OpenWebPage(string link, bool openInFullBrowserVisible = true)
        {
            string actualLink, cookieUrl;

            // A link may carry its cookie URL after a '|'. For "A|B" the browser navigates to A
            // and the cookie is set on B; any further parts are ignored.
            string[] portions = link.Split('|');

            if (portions.Length == 1)
            {
                Uri uri = new Uri(link);
                cookieUrl = uri.Scheme + "://" + uri.Host;

                actualLink = link;
            }
            else
            {
                actualLink = portions[0];
                cookieUrl = portions[1];
            }


            
            // The cookie is set before navigation, so the page's first request already carries
            // embedded=true. The WPF WebBrowser uses the same WinINet cookie store.
            InternetSetCookie(cookieUrl, "embedded", "true");



                this.frame.Visibility = Visibility.Collapsed;
                this.webBrowser.Navigate(new Uri(actualLink));
                this.webBrowser.Visibility = Visibility.Visible;
                // The full-browser link is shown by default so the current page can be reopened
                // externally; the home page passes false to hide it.
                this.openInFullBrowserBlock.Visibility = openInFullBrowserVisible
                                                             ? Visibility.Visible
                                                             : Visibility.Collapsed;
        }

        void UpdateLicenseInformation()
        {
            // A new manager is created and loaded on every refresh, so changes made by the
            // registration wizard or by starting evaluation mode are picked up.
            this.licenseManager = new UserLicenseManager();
            this.licenseManager.LoadUserLicense(null);

            // Default link texts are reset first because this method runs again after license
            // changes, and only the licensed branch below overwrites them.
            this.getLicenseHyperlink.Inlines.Set("Get a license");
            this.registerLicenseHyperlink.Inlines.Set("Register a license");

            // The trial offer shows when there is no license, or a non-evaluation one, and
            // evaluation mode is available. The named-licensee branch below hides it again.
            this.tryProEditionTextBlock.Visibility = ( this.licenseManager.UserLicense == null ||  this.licenseManager.UserLicense.LicenseType != LicenseType.Evaluation )
                                                         && this.licenseManager.IsEvaluationModeAvailable
                                                         ? Visibility.Visible
                                                         : Visibility.Collapsed;


            if (this.licenseManager.UserLicense == null)
            {
                licenseTextBlock.Inlines.Set("No license is currently registered.");
                this.licensingExpander.IsExpanded = true;
            }
            else if (this.licenseManager.UserLicense.LicenseType == LicenseType.Evaluation)
            {
                // Days left are floored, so a ValidTo 10.7 days ahead shows "10 days". ValidTo is
                // read through .Value, so an evaluation license must carry an end date.
                this.licenseTextBlock.Inlines.Set(
                    "Your ",
                    new Bold(new Run("Evaluation Period")),
                    string.Format( " expires in {0} days", Math.Floor((this.licenseManager.UserLicense.ValidTo.Value - DateTime.Now).TotalDays)));
                this.licensingExpander.IsExpanded = true;
            }
            else
            {


                this.getLicenseHyperlink.Inlines.Set("Get another license");
                this.registerLicenseHyperlink.Inlines.Set("Register another license");

                // Community licenses are shown as the Starter Edition and HappyMonday licenses as
                // free Professional use. Both keep the trial offer and replace the get-license
                // link with one for a Pro license.
                if (this.licenseManager.UserLicense.LicenseType == LicenseType.Community)
                {
                    this.getLicenseHyperlink.Inlines.Set("Get a ", new Bold(new Run("Pro")), " license");
                    licenseTextBlock.Inlines.Set("You are using the ", new Bold(new Run("Starter Edition")), ". You can upgrade to the Professional Edition at any time.");
                        
                }
                else if(this.licenseManager.UserLicense.LicenseType == LicenseType.HappyMonday)
                {
                    this.getLicenseHyperlink.Inlines.Set("Get a ", new Bold(new Run("Pro")), " license");
                    licenseTextBlock.Inlines.Set(new Bold(new Run("Happy Monday!")), " As every monday, you can enjoy all the features of the Professional Edition for free.");
                    this.licensingExpander.IsExpanded = true;
                }
                else
                {
                    // Any other license type names the licensee. When a lease exists, its end and
                    // renewal dates are appended with Inlines.Add after the Set, as short dates
                    // ({0:d}).
                    licenseTextBlock.Inlines.Set("This software is licensed to ", new LineBreak(), new Bold(new Run(this.licenseManager.UserLicense.Licensee)), ".");
                    if (licenseManager.UserLicenseLease != null)
                    {
                        this.licenseTextBlock.Inlines.Add(string.Format(" Your lease expires on {0:d} and will be automatically renewed after {1:d} the next time you use PostSharp.", licenseManager.UserLicenseLease.EndTime, this.licenseManager.UserLicenseLease.RenewTime ));
                    }

                    this.tryProEditionTextBlock.Visibility = Visibility.Collapsed;

                }
            }
        }



        private void GettingStartedHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            this.OpenWebPage(Links.GettingStarted);
        }

        private void ExamplesHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            OpenWebPage(Links.Examples);
        }

        private void ScreencastsHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            OpenWebPage(Links.Screencasts);
        }


        private void DocumentationHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            OpenWebPage(Links.ReferenceDocumentation);
        }


        private void RegisterLicenseHyperlink_OnClick(object sender, RoutedEventArgs e)
        {

            // ShowDialog blocks until the wizard closes, so the following refresh sees any license
            // it registered.
            new PostSharp.HQ.SetupWizard( PostSharp.HQ.SetupWizardFlow.RegisterLicense ) { Owner = this }.ShowDialog();
            UpdateLicenseInformation();
        }

        private void OpenInFullBrowserHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            // Uses the web browser's current Source, so whatever page the user has navigated to
            // inside the browser is the one opened externally.
            OpenExternalBrowser(this.webBrowser.Source.ToString());
        }

        private void ConvertProjectHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            new PostSharp.UI.Convert.ConvertWindow(){Owner = this}.Show();
        }

        private void FixMSBuildHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            // The runas verb asks the shell to start the setup program elevated, which requires
            // UseShellExecute; "install" is passed as its argument.
            Process.Start(new ProcessStartInfo("PostSharp.Setup.exe", "install") { UseShellExecute = true, Verb="runas"});
        }

        private void DiagnosticConsoleHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            ( new MainForm() ).ShowDialog();
        }

        private void WebSupportHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            OpenExternalBrowser(Links.Forum);
        }

        private void PremiumSupportHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            OpenWebPage(Links.PremiumSupport);
        }

        private void CeipHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            this.OpenPage(new CeipOptionsPage());
        }

        private void IssueReportingHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            this.OpenPage( new ProblemReportingOptionsPage() );
        }

        private void ReportIssueHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            OpenExternalBrowser( Links.ReportIssue );
        }

        private void GetLicenseHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            OpenExternalBrowser(Links.GetLicense);
        }

        private void TryProEditionHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            // Starts evaluation mode through the manager from the last refresh, then refreshes so
            // the license text reflects the new license.
            this.licenseManager.OpenEvaluationMode(true, true);
            UpdateLicenseInformation();
        }

        private void DisableExpirationMessageCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            // Each click writes the box state straight to user settings. The expiration setting
            // goes through a setter method, while the update setting below uses a property.
            User.UserSettings.SetLicenseMessagesDisabled( this.disableExpirationMessageCheckBox.IsChecked.Value );
        }

        private void DisableNewVersionMessageCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            User.UserSettings.UpdateMessageDisabled = this.disableNewVersionMessageCheckBox.IsChecked.Value;
        }
    }
}
