/*
 * A long-running progress task removes one configured license, and its caption names the server
 * URL, the product or neither. Execute takes one of three paths. An evaluation license with id 0
 * only closes evaluation mode. An all-users registry license is unregistered in process for
 * admins. For non-admins, or after a permission failure, it runs the command-line program with
 * /unregister-all and waits for it to exit. Any other source is unregistered directly with the
 * all-users flag false. Each path that does not throw ends by closing PostSharp processes.
 */
namespace PostSharp.Settings.Licensing
{
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.Settings.Wizard.Progress;
    using PostSharp.Settings.Utilities;
    using PostSharp.Sdk.Extensibility.Licensing;
    using PostSharp.Sdk.Extensibility.Licensing.Helpers;
    using PostSharp.Sdk.User;
    using PostSharp.Sdk;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Threading;
    using System.Threading.Tasks;
    [Immutable]
    internal sealed class UnregisterLicenseTask : IProgressTask
    {
        [DllImport("shell32.dll")]
        [SuppressUnmanagedCodeSecurity]
        private static extern bool IsUserAnAdmin();

        [Reference]
        private readonly LicenseConfiguration license;

        public UnregisterLicenseTask(LicenseConfiguration license)
        {
            this.license = license;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Caption
        {
            get
            {
                if (license.IsLicenseServerUrl)
                {
                    return string.Format("Uninstall license server url '{0}'.", license.LicenseString);
                }
                else if (license.License != null)
                {
                    return string.Format("Uninstall license '{0}'.", license.License.GetProductName(false));
                }
                else
                {
                    return "Uninstall license";
                }
            }
        }

        public bool IsLongRunning
        {
            get { return true; }
        }

        public async Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            if (license.License != null && license.License.IsEvaluationLicense() && license.License.LicenseId == 0)
            {
                LicenseRegistrationHelper.CloseEvaluationMode();
            }
            else
            {
                if (license.Source == LicenseSource.AllUsersRegistry)
                {
                    // Non-admins skip the in-process attempt and go straight to the elevated child
                    // process.
                    bool executeElevated = !IsUserAnAdmin();
                    if (!executeElevated)
                    {
                        try
                        {
                            LicenseRegistrationHelper.UnregisterLicense(license.LicenseString, true, false);
                        }
                        catch (Exception e)
                        {
                            // Only security and access failures fall back to elevation, and any
                            // other exception propagates and fails the task.
                            if (e is SecurityException || e is UnauthorizedAccessException)
                                executeElevated = true;
                            else
                                throw;
                        }
                    }

                    if (executeElevated)
                    {
                        Process process;

                        try
                        {
                            process = UserSettings.StartCliProgram("/unregister-all " + license.LicenseString, true,false,false);
                        }
                        catch (Exception e)
                        {
                            TraceUtility.TraceError(e.ToString());
                            // The full exception is traced, and the user sees only its message
                            // with the original kept as inner exception.
                            throw new UserException(string.Format("Could not register the license for all users: {0}", e.Message), e);
                        }


                        // A null process is reported as a failure instead of being awaited.
                        if (process == null)
                            throw new UserException("Could not register the license for all users.");

                        // The cancellation token is passed to the wait, and the exit code is
                        // checked only once the wait returns.
                        await process.WaitForExitAsync(cancellationToken);

                        // Any nonzero exit code from the child process becomes a UserException, so
                        // process cleanup below is skipped.
                        if (process.ExitCode != 0)
                            throw new UserException(string.Format("Could not register the license for all users: the elevated process exited with code {0}.", process.ExitCode));
                    }
                }
                else
                {
                    LicenseRegistrationHelper.UnregisterLicense(license.LicenseString, false, false);
                }
            }

            // Processes are closed on every path that completes without an exception, including
            // the evaluation one.
            LicenseRegistrationHelper.ClosePostSharpProcesses();
        }
    }
}
