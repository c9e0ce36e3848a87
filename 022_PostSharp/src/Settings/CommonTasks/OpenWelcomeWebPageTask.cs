/*
 * Opens a welcome web page as a progress task, choosing the page by whether vsxInstalled is set
 * and by user-setting flags recording which welcome pages were already shown. It loads the user
 * licenses to report the license kind, adds the areas of interest as query parameters, then sets
 * the matching flag so the page counts as displayed. The work runs synchronously and the returned
 * task is already complete.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Licensing;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.User;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Settings.CommonTasks
{
    [Immutable]
    public class OpenWelcomeWebPageTask : IProgressTask, IHideable
    {
        private readonly bool vsxInstalled;
        [Reference] private readonly Version currentInstalledVersion;

        public OpenWelcomeWebPageTask(bool vsxInstalled, Version currentInstalledVersion = null)
        {
            this.vsxInstalled = vsxInstalled;
            this.currentInstalledVersion = currentInstalledVersion;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsHidden
        {
            get { return true; }
        }

        public string Caption
        {
            get { return "Open welcome webpage."; }
        }

        public bool IsLongRunning
        {
            get { return false; }
        }

        public Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Passes a null observer; the other overload never reads it.
            return this.ExecuteAsync(null, cancellationToken);
        }

        public Task ExecuteAsync(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            SharedUserLicenseManager manager = new SharedUserLicenseManager();
            manager.LoadUserLicenses();
            ReportedLicense license = manager.GetReportedLicense();

            string url;
            string urlSuffix;
            Action markAsDisplayed;

            if (vsxInstalled)
            {
                // The after-upgrade page is used when the VSX page was shown before or the
                // constructor received a previous installed version; otherwise the after-install
                // page is used.
                if (UserSettings.VsxWelcomePageDisplayed || currentInstalledVersion != null)
                {
                    url = Links.VsxWelcomeAfterUpgrade;
                    urlSuffix = "";
                }
                else
                {
                    url = Links.VsxWelcomeAfterInstall;
                    // The "&fresh=0" suffix is added only if the NuGet welcome page was shown
                    // earlier.
                    urlSuffix = UserSettings.NuGetWelcomePageDisplayed ? "&fresh=0" : "";
                }

                markAsDisplayed = () =>
                {
                    UserSettings.VsxWelcomePageDisplayed = true;
                };
            }
            else
            {
                url = Links.NuGetWelcomeAfterInstall;
                urlSuffix = "";
                markAsDisplayed = () =>
                {
                    UserSettings.NuGetWelcomePageDisplayed = true;
                };
            }

            // The query reads license=<lowercased license>&interests=<encoded set>, followed by
            // any suffix.
            WebBrowser.OpenUrl(
                url,
                "Install",
                "license=" + license.ToString().ToLowerInvariant() + "&interests=" + GetAreasOfInterest() + urlSuffix);

            // The flag is set only after OpenUrl returns, so an exception there leaves the page
            // unmarked.
            markAsDisplayed();

            return Task.FromResult(0);
        }

        private static string GetAreasOfInterest()
        {
            // Commas are percent-encoded so the whole set stays one query value, e.g. "a,b"
            // becomes "a%2Cb".
            return new AreasOfInterestSet().ToString().Replace(",", "%2C");
        }

    }
}
